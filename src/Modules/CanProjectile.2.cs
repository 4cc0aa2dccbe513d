/*
 * Builds a fast projectile with no gravity from the first base prefab that loads, and fires it as
 * a counter when the character takes a ranged hit during an uppercut or shortly after one ends.
 * Three config values gate the counter: minimum attacker distance, a rate cap and a grace period.
 * Each is copied into a static field and kept current by SettingChanged handlers. TryCounter is
 * the server-side entry point and reads per-body timing from a CounterState component that
 * UppercutEnded also writes. Fire aims the shot along a raycast from the aim origin, and
 * BuildGhost replaces the flying visual with a stripped copy of the health can that spins through
 * CanTumble.
 */
using BepInEx.Configuration;
using PepsimanMod.Components;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// The projectile behind the uppercut counter: a soda can Pepsiman kicks back at a ranged hit.
    /// Config: distance gate, rate cap and hit grace.
    /// </summary>
    public static class CanProjectile
    {
        public const string PrefabName = "PepsimanCanProjectile";

        /// <summary>
        /// Handed to ContentPacks for registration. It stays empty when no base projectile loads,
        /// because Init returns before adding.
        /// </summary>
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();

        public static GameObject prefab;
        /// <summary>
        /// These defaults match the config defaults and apply until Init binds the config.
        /// </summary>
        public static float MinRange = 8f;
        public static float MaxPerSecond = 3f;
        public static float GraceSeconds = 0.3f;

        public static void Init()
        {
            var config = PepsimanPlugin.instance.Config;
            var minRange = config.Bind("Counter", "MinRange", 8f,
                new ConfigDescription("A hit counts as ranged when the attacker is at least this many metres away.",
                    new AcceptableValueRange<float>(1f, 60f)));
            var perSecond = config.Bind("Counter", "MaxPerSecond", 3f,
                new ConfigDescription("Most Pepsi cans the uppercut counter can throw per second.",
                    new AcceptableValueRange<float>(0.1f, 20f)));
            var grace = config.Bind("Counter", "GraceSeconds", 0.3f,
                new ConfigDescription("A ranged hit this soon after the uppercut ends still throws a can.",
                    new AcceptableValueRange<float>(0f, 2f)));
            MinRange = minRange.Value;
            MaxPerSecond = perSecond.Value;
            GraceSeconds = grace.Value;
            // Each handler rewrites its static field when the setting changes at runtime, so
            // TryCounter uses the new value without a restart.
            grace.SettingChanged += (sender, args) => GraceSeconds = grace.Value;
            minRange.SettingChanged += (sender, args) => MinRange = minRange.Value;
            perSecond.SettingChanged += (sender, args) => MaxPerSecond = perSecond.Value;

            GameObject baseProjectile = null;
            // The paths are tried in order and the first that loads wins, so the grenade prefab is
            // used only when the FMJ one does not load.
            foreach (var candidate in new[] { "Prefabs/Projectiles/FMJ", "Prefabs/Projectiles/CommandoGrenadeProjectile" })
            {
                baseProjectile = LegacyResourcesAPI.Load<GameObject>(candidate);
                if (baseProjectile)
                {
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] can projectile based on " + candidate);
                    break;
                }
            }
            // With no base, prefab stays null and TryCounter returns at its first check, so the
            // counter is turned off instead of throwing.
            if (!baseProjectile)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no base projectile found, uppercut counter shot disabled");
                return;
            }

            prefab = PrefabAPI.InstantiateClone(baseProjectile, PrefabName);
            var simple = prefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // 90 units per second for about 0.889 seconds gives a reach of 80 units, the same
                // length as the aiming raycast in Fire.
                simple.desiredForwardSpeed = 90f;
                simple.lifetime = 0.8888889f;
            }
            var rb = prefab.GetComponent<Rigidbody>();
            // Without gravity the can flies straight along the direction Fire picks.
            if (rb) rb.useGravity = false;

            var ghostPc = prefab.GetComponent<ProjectileController>();
            // The ghost is replaced only when the base has a controller with a ghost; otherwise
            // the base visual stays.
            if (ghostPc && ghostPc.ghostPrefab)
                ghostPc.ghostPrefab = BuildGhost(ghostPc.ghostPrefab);

            projectilePrefabs.Add(prefab);
        }

        /// <summary>
        /// Clone a projectile's ghost prefab and swap its visual into a health can: every renderer
        /// but the trail is stripped and a copy of the health can is parented in its place,
        /// with a CanTumble so it spins in flight.
        /// </summary>
        public static GameObject BuildGhost(GameObject vanillaGhost, string ghostName = null)
        {
            // The clone is not registered as a networked prefab, and its name defaults to the
            // prefab name plus Ghost.
            var ghost = PrefabAPI.InstantiateClone(vanillaGhost, ghostName ?? (PrefabName + "Ghost"), registerNetwork: false);
            foreach (var part in ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (part is TrailRenderer) continue; // keep the trail
                UnityEngine.Object.DestroyImmediate(part);
            }

            // With no health can prefab, the ghost keeps only the trail.
            if (Prefabs.healthCanPrefab)
            {
                var can = UnityEngine.Object.Instantiate(Prefabs.healthCanPrefab, ghost.transform);
                can.name = "Can";
                can.transform.localPosition = Vector3.zero;
                // the can lies on its side
                can.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                can.transform.localScale = Vector3.one * 1.6f;
                // a displayed copy: no real pickup, spin or network identity
                foreach (var col in can.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
                foreach (var pc in can.GetComponentsInChildren<PepsiPickup>(true))
                    UnityEngine.Object.DestroyImmediate(pc);
                foreach (var spin in can.GetComponentsInChildren<PepsiSpin>(true))
                    UnityEngine.Object.DestroyImmediate(spin);
                foreach (var ni in can.GetComponentsInChildren<NetworkIdentity>(true))
                    UnityEngine.Object.DestroyImmediate(ni);
                can.AddComponent<CanTumble>(); // tumbles in flight
            }
            return ghost;
        }

        public static CounterState StateOf(CharacterBody body)
        {
            // The component is added on first use, so every later call for the same body returns
            // the same timing state.
            return body.GetComponent<CounterState>() ?? body.gameObject.AddComponent<CounterState>();
        }

        public static void TryCounter(DamageReport report)
        {
            // Only the server fires, and only after Init has built the prefab.
            if (!NetworkServer.active || !prefab || report == null || report.damageInfo == null) return;
            CharacterBody victim = report.victimBody;
            CharacterBody attacker = report.attackerBody;
            // Only hits on this character from a different body count; self-damage and hits with
            // no attacker body are ignored.
            if (!Sfx.IsPepsiman(victim) || !attacker || attacker == victim) return;
            // Damage-over-time ticks never trigger a can.
            if (report.damageInfo.dotIndex != DotController.DotIndex.None) return;

            // Squared distances skip the square root. With MinRange 8, a hit from 7 units (49 <
            // 64) is ignored and a hit from 10 units (100 >= 64) counts.
            float range = (attacker.corePosition - victim.corePosition).sqrMagnitude;
            if (range < MinRange * MinRange) return;

            CounterState cs = StateOf(victim);
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(victim.gameObject, "Weapon");
            // The window is open while the Weapon state machine is in the uppercut, or until the
            // graceUntil time set by UppercutEnded.
            bool inWindow = (weapon && weapon.state is States.Uppercut) || Time.time < cs.graceUntil;
            if (!inWindow || Time.time < cs.nextFire) return;
            // With MaxPerSecond 3, the next can is allowed one third of a second later. The 0.1
            // floor caps the interval at 10 seconds and avoids dividing by zero.
            cs.nextFire = Time.time + 1f / Mathf.Max(0.1f, MaxPerSecond);
            Fire(victim);
        }

        private static void Fire(CharacterBody owner)
        {
            // Without an input bank there is no aim to follow, so nothing is fired.
            if (!ProjectileManager.instance || !owner.inputBank) return;
            Vector3 origin = owner.corePosition + Vector3.up * 0.4f;
            Vector3 rayOrigin = owner.inputBank.aimOrigin;
            Vector3 aim = owner.inputBank.aimDirection;
            Vector3 dir = aim;
            // The ray checks world geometry and precise entity hitboxes up to 80 units and ignores
            // triggers. On a hit, the can is steered from its own spawn point toward the hit
            // point, so it heads to what the aim ray struck.
            if (Physics.Raycast(rayOrigin, aim, out RaycastHit hit, 80f,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 d = hit.point - origin;
                // A hit point within 3 units of the spawn point keeps the raw aim direction.
                if (d.magnitude > 3f) dir = d.normalized;
            }
            // The can spawns one unit ahead along dir and deals three times the owner's base
            // damage, with the crit rolled by the owner.
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = origin + dir * 1f,
                rotation = Util.QuaternionSafeLookRotation(dir),
                owner = owner.gameObject,
                damage = owner.damage * 3f,
                force = 600f,
                crit = owner.RollCrit()
            };
            ProjectileManager.instance.FireProjectile(info);
            PepsimanPlugin.Log.LogInfo("[Pepsiman] counter can fired: dir " + dir.ToString("F2") + " (aim " + aim.ToString("F2") + ")");
        }

        /// <summary>Opens a grace window at the moment the uppercut ends.</summary>
        public static void UppercutEnded(CharacterBody body)
        {
            // Opens the window for GraceSeconds from now. With the default 0.3, a ranged hit 0.2 s
            // after the uppercut ends still fires.
            if (body)
                StateOf(body).graceUntil = Time.time + GraceSeconds;
        }
    }

    /// <summary>
    /// Per-body timing added on demand by StateOf. Both fields hold Time.time values and start at
    /// zero, so the first check is never blocked by the rate cap and no grace is open yet.
    /// </summary>
    public class CounterState : MonoBehaviour
    {
        public float graceUntil;
        public float nextFire;
    }

    /// <summary>Plays the throw sound and spins the can on the projectile ghost while it flies.</summary>
    public class CanTumble : MonoBehaviour
    {
        void Start()
        {
            // Start runs once per spawned can, so the throw sound plays at each can's launch
            // position.
            Sfx.Play("machine_throw", transform.position, 1f, 0.06f, 0f);
        }

        /// <summary>
        /// 720 degrees per second is two full turns each second, whatever the frame rate.
        /// </summary>
        void Update()
        {
            // tumbles about its own Y axis
            transform.Rotate(0f, 720f * Time.deltaTime, 0f, Space.Self);
        }
    }
}
