// Stand-in for the game's model-side components: ModelLocator, CharacterModel (renderer infos, item display
// rules, overlays), ItemDisplayRuleSet, DitherModel, CameraTargetParams, HurtBox/HurtBoxGroup,
// TemporaryOverlayManager, AnimateShaderAlpha and DestroyOnTimer.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Only holds references in this stub. The game's ModelLocator also moves modelTransform to
    /// follow modelBaseTransform each frame when autoUpdateModelTransform is set, so here a model
    /// that is not a child of the body stays where it was placed.
    /// </summary>
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        public bool dontDetatchFromParent;
        public bool noCorpse;
        public bool dontReleaseModelOnDeath;
        public bool preserveModel;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        /// <summary>
        /// Only counted here, and nothing reads it. In the game a count above zero makes
        /// CharacterModel hide the renderers.
        /// </summary>
        public int invisibilityCount;
        public readonly List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }
    public enum LimbFlags { None = 0, Head = 1, RightArm = 2, LeftArm = 4, RightCalf = 8, LeftCalf = 16 }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
        public static readonly DisplayRuleGroup empty = default;
        public bool isEmpty => rules == null || rules.Length == 0;
    }

    // Item and equipment display rules of a character model, keyed by ItemDef / EquipmentDef.
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { public Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        readonly Dictionary<ItemIndex, DisplayRuleGroup> items = new Dictionary<ItemIndex, DisplayRuleGroup>();
        readonly Dictionary<EquipmentIndex, DisplayRuleGroup> equipment = new Dictionary<EquipmentIndex, DisplayRuleGroup>();

        public void GenerateRuntimeValues()
        {
            items.Clear();
            equipment.Clear();
            foreach (KeyAssetRuleGroup g in keyAssetRuleGroups)
            {
                if (g.keyAsset is ItemDef item && item) items[item.itemIndex] = g.displayRuleGroup;
                else if (g.keyAsset is EquipmentDef eq && eq) equipment[eq.equipmentIndex] = g.displayRuleGroup;
            }
        }
        public DisplayRuleGroup GetItemDisplayRuleGroup(ItemIndex i) => items.TryGetValue(i, out DisplayRuleGroup g) ? g : default;
        public DisplayRuleGroup GetEquipmentDisplayRuleGroup(EquipmentIndex i) => equipment.TryGetValue(i, out DisplayRuleGroup g) ? g : default;
    }

    /// <summary>
    /// Fields only. The game's DitherModel fades its renderers by writing fade into their
    /// materials, which does not happen here.
    /// </summary>
    public class DitherModel : MonoBehaviour
    {
        public Renderer[] renderers = new Renderer[0];
        public Collider bounds;
        public float fade;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
    }

    // A hittable part of a body; BlastAttack and projectiles find bodies through these.
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        static readonly List<HurtBox> all = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyInstancesList => all;

        HealthComponent _healthComponent;
        /// <summary>
        /// In the game this is a field assigned on the prefab. This stub instead looks it up lazily
        /// on first use through FindHealth and caches it. Assigning it explicitly skips the search.
        /// </summary>
        public HealthComponent healthComponent
        {
            get { if (!_healthComponent) _healthComponent = FindHealth(); return _healthComponent; }
            set => _healthComponent = value;
        }
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        Collider _collider;
        public Collider collider => _collider ? _collider : (_collider = GetComponent<Collider>());
        public TeamIndex teamIndex
        {
            get { HealthComponent h = healthComponent; return h && h.body && h.body.teamComponent ? h.body.teamComponent.teamIndex : TeamIndex.None; }
        }

        // The body this part belongs to: up the hierarchy, or through the model's CharacterModel.
        HealthComponent FindHealth()
        {
            HealthComponent h = GetComponentInParent<HealthComponent>();
            if (h) return h;
            CharacterModel m = GetComponentInParent<CharacterModel>();
            return m && m.body ? m.body.healthComponent : null;
        }

        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    // The SotS-era overlay list: a material laid over a model's renderers for a while.
    public class TemporaryOverlayInstance
    {
        public float duration = 1f;
        public float stopwatch;
        public bool animateShaderAlpha;
        public Material originalMaterial;
        public Material materialInstance;
        public bool destroyComponentOnEnd;
        public bool destroyObjectOnEnd;
        public GameObject gameObject;
        public CharacterModel characterModel;
        public int managerIndex = -1;

        public void AddToCharacterModel(CharacterModel model)
        {
            if (!model || characterModel == model) return;
            characterModel = model;
            model.temporaryOverlays.Add(this);
            if (originalMaterial && !materialInstance) materialInstance = new Material(originalMaterial);
        }
        public void RemoveFromCharacterModel()
        {
            if (characterModel) characterModel.temporaryOverlays.Remove(this);
            characterModel = null;
        }
    }

    public static class TemporaryOverlayManager
    {
        static readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();
        static readonly Stack<int> free = new Stack<int>();

        public static TemporaryOverlayInstance AddOverlay(GameObject owner)
        {
            var o = new TemporaryOverlayInstance { gameObject = owner };
            if (free.Count > 0) { o.managerIndex = free.Pop(); overlays[o.managerIndex] = o; }
            else { o.managerIndex = overlays.Count; overlays.Add(o); }
            return o;
        }

        public static void RemoveOverlay(int managerIndex)
        {
            if (managerIndex < 0 || managerIndex >= overlays.Count || overlays[managerIndex] == null) return;
            overlays[managerIndex].RemoveFromCharacterModel();
            overlays[managerIndex] = null;
            free.Push(managerIndex);
        }
    }

    // Fades a material's alpha over time (only kept as a component here; nothing is drawn).
    public class AnimateShaderAlpha : MonoBehaviour
    {
        public float timeMax = 5f;
        public bool destroyOnEnd;
        public bool disableOnEnd;
        public float time;
        void Update()
        {
            time = Mathf.Min(timeMax, time + Time.deltaTime);
            if (time < timeMax) return;
            if (destroyOnEnd) Destroy(gameObject);
            else if (disableOnEnd) enabled = false;
        }
    }

    // Destroys its object after `duration` seconds of simulated time.
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        public bool resetAgeOnDisable;
        public float age;
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }
        void OnDisable() { if (resetAgeOnDisable) age = 0f; }
    }
}

// The game's ChildLocator lives in the global namespace: named child transforms of a model.
public class ChildLocator : UnityEngine.MonoBehaviour
{
    [System.Serializable]
    public struct NameTransformPair { public string name; public UnityEngine.Transform transform; }
    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public int FindChildIndex(string childName)
    {
        for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
        return -1;
    }
    public int FindChildIndex(UnityEngine.Transform t)
    {
        for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].transform == t) return i;
        return -1;
    }
    public UnityEngine.Transform FindChild(int index) => index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;
    public UnityEngine.Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
    public UnityEngine.GameObject FindChildGameObject(string childName) { var t = FindChild(childName); return t ? t.gameObject : null; }
    public T FindChildComponent<T>(string childName) { var t = FindChild(childName); return t ? t.GetComponent<T>() : default; }
}
