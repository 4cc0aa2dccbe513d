// Stand-in for the game's UI (RoR2.UI): the per-player HUD with its health bar, the crosshair override
// requests, and the pickup picker panel. Nothing is drawn; the objects exist for the mod to find and attach to.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> list = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = list.AsReadOnly();
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        public HealthBar healthBar;
        public LocalUser localUserViewer;
        GameObject _targetBodyObject;
        public GameObject targetBodyObject
        {
            get => _targetBodyObject;
            set { if (_targetBodyObject == value) return; _targetBodyObject = value; if (healthBar) healthBar.source = value ? value.GetComponent<HealthComponent>() : null; onHudTargetChangedGlobal?.Invoke(this); }
        }
        public CharacterMaster targetMaster;

        // Builds its container and health bar, as the game's HUD prefab carries them.
        void Awake()
        {
            if (!mainContainer)
            {
                mainContainer = new GameObject("MainContainer", typeof(RectTransform));
                mainContainer.transform.SetParent(transform, false);
            }
            if (!healthBar)
            {
                GameObject bar = new GameObject("HealthBar", typeof(RectTransform));
                bar.transform.SetParent(mainContainer.transform, false);
                healthBar = bar.AddComponent<HealthBar>();
            }
        }
        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }

        // The viewed body follows the viewer's master.
        void Update()
        {
            if (targetMaster) targetBodyObject = targetMaster.GetBodyObject();
        }
    }

    public class HealthBar : MonoBehaviour
    {
        public HealthComponent source;
        public float fillFraction => source ? source.health / Mathf.Max(1f, source.fullHealth) : 0f;
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
    }

    public static class CrosshairUtils
    {
        public enum OverridePriority { Sprint, Skill, PrioritySkill }

        // One body's crosshair override; the highest-priority live request is the body's current crosshair.
        public class OverrideRequest : IDisposable
        {
            public readonly CharacterBody body;
            public readonly GameObject prefab;
            public readonly OverridePriority priority;
            internal OverrideRequest(CharacterBody body, GameObject prefab, OverridePriority priority)
            {
                this.body = body; this.prefab = prefab; this.priority = priority;
            }
            public void Dispose() { requests.Remove(this); }
        }

        static readonly List<OverrideRequest> requests = new List<OverrideRequest>();

        public static OverrideRequest RequestOverrideForBody(CharacterBody body, GameObject crosshairPrefab, OverridePriority priority)
        {
            var r = new OverrideRequest(body, crosshairPrefab, priority);
            requests.Add(r);
            return r;
        }

        public static GameObject GetCrosshairPrefabForBody(CharacterBody body)
        {
            OverrideRequest best = null;
            foreach (OverrideRequest r in requests)
                if (r.body == body && (best == null || r.priority >= best.priority)) best = r;
            return best != null ? best.prefab : body ? body.defaultCrosshairPrefab : null;
        }
    }
}
