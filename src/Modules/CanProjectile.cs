/*
 * Init binds three config entries into static fields that SettingChanged keeps current. It then
 * clones the first vanilla projectile that loads into a straight-flying prefab with a can ghost
 * and adds that prefab to projectilePrefabs. TryCounter takes a DamageReport and passes to Fire
 * only ranged, non-DoT hits from another attacker on a body that passes Sfx.IsPepsiman, while the
 * "Weapon" state machine is in Uppercut or the grace window is open. A CounterState on the body
 * holds the grace deadline written by UppercutEnded and the next allowed fire time. If no base
 * prefab loads, prefab stays null and TryCounter returns at once.
 */
using BepInEx.Configuration;
using PepsimanMod.Components;
using PepsimanMod.States;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    public static class CanProjectile
    {
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();

        public const string PrefabName = "PepsimanCanProjectile";
        public static GameObject prefab;

        // where a hit counts as "ranged", and how fast cans fly back.
        // Both live in the config file and follow edits made while the
        // game is running.
        public static float MinRange = 8f;
        public static float MaxPerSecond = 3f;
        // a ranged hit this soon after the uppercut ends still counts.
        public static float GraceSeconds = 0.3f;

        public static void Init()
        {
            ConfigFile config = PepsimanPlugin.instance.Config;
            ConfigEntry<float> minRange = config.Bind("Counter", "MinRange", 8f, new ConfigDescription("A hit counts as ranged when the attacker is at least this many metres away.", new AcceptableValueRange<float>(1f, 60f)));
            // The 0.1 lower bound here matches the floor in TryCounter, so the gap between cans is
            // at most 10 seconds.
            ConfigEntry<float> perSecond = config.Bind("Counter", "MaxPerSecond", 3f, new ConfigDescription("Most Pepsi cans the uppercut counter can throw per second.", new AcceptableValueRange<float>(0.1f, 20f)));
            ConfigEntry<float> grace = config.Bind("Counter", "GraceSeconds", 0.3f, new ConfigDescription("A ranged hit this soon after the uppercut ends still throws a can.", new AcceptableValueRange<float>(0f, 2f)));
            MinRange = minRange.Value;
            MaxPerSecond = perSecond.Value;
            GraceSeconds = grace.Value;
            grace.SettingChanged += (a, b) => GraceSeconds = grace.Value;
            minRange.SettingChanged += (a, b) => MinRange = minRange.Value;
            perSecond.SettingChanged += (a, b) => MaxPerSecond = perSecond.Value;

            GameObject basePrefab = null;
            string[] candidates = { "Prefabs/Projectiles/FMJ", "Prefabs/Projectiles/CommandoGrenadeProjectile" };
            for (int i = 0; i < candidates.Length; i++)
            {
                basePrefab = LegacyResourcesAPI.Load<GameObject>(candidates[i]);
                if (basePrefab)
                {
                    PepsimanPlugin.Log.LogInfo($"[Pepsiman] can projectile based on {candidates[i]}");
                    break;
                }
            }
            if (!basePrefab)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no base projectile found, uppercut counter shot disabled");
                return;
            }

            prefab = PrefabAPI.InstantiateClone(basePrefab, PrefabName);

            ProjectileSimple simple = prefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = StaticValues.canShotSpeed;
                // Lifetime is range divided by speed, so the projectile expires once it has flown
                // canShotRange. For example, a range of 100 at a speed of 50 gives 2 seconds.
                simple.lifetime = StaticValues.canShotRange / StaticValues.canShotSpeed;
            }
            Rigidbody rigidbody = prefab.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.useGravity = false;
            }

            // give it the can ghost instead
            ProjectileController controller = prefab.GetComponent<ProjectileController>();
            // The ghost is only rebuilt when the base prefab has one.
            if (controller && controller.ghostPrefab)
            {
                controller.ghostPrefab = BuildGhost(controller.ghostPrefab);
            }

            projectilePrefabs.Add(prefab);
        }

        // Strips every renderer but trails from the vanilla ghost and hangs a
        // spinning can under it; the can loses its colliders, pickup, spin and
        // network identity.
        public static GameObject BuildGhost(GameObject vanillaGhost, string ghostName = null)
        {
            GameObject ghost = PrefabAPI.InstantiateClone(vanillaGhost, ghostName ?? (PrefabName + "Ghost"), false);
            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Trails are kept so the shot still leaves its streak.
                if (renderers[i] is TrailRenderer) continue;
                UnityEngine.Object.DestroyImmediate(renderers[i]);
            }
            // If healthCanPrefab is missing, the ghost is returned with only its trails left.
            if (Prefabs.healthCanPrefab)
            {
                GameObject can = UnityEngine.Object.Instantiate(Prefabs.healthCanPrefab, ghost.transform);
                can.name = "Can";
                can.transform.localPosition = Vector3.zero;
                can.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                can.transform.localScale = Vector3.one * 1.6f;
                Collider[] colliders = can.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++) UnityEngine.Object.DestroyImmediate(colliders[i]);
                PepsiPickup[] pickups = can.GetComponentsInChildren<PepsiPickup>(true);
                for (int i = 0; i < pickups.Length; i++) UnityEngine.Object.DestroyImmediate(pickups[i]);
                PepsiSpin[] spins = can.GetComponentsInChildren<PepsiSpin>(true);
                for (int i = 0; i < spins.Length; i++) UnityEngine.Object.DestroyImmediate(spins[i]);
                NetworkIdentity[] ids = can.GetComponentsInChildren<NetworkIdentity>(true);
                for (int i = 0; i < ids.Length; i++) UnityEngine.Object.DestroyImmediate(ids[i]);
                can.AddComponent<CanTumble>();
            }
            return ghost;
        }

        // --- uppercut counter ---

        // A ranged, non-DoT hit while the uppercut is active (or within the
        // grace time after it) throws a Pepsi can back, rate-limited.
        public static CounterState StateOf(CharacterBody body)
        {
            // The component is added on first use, so later calls for the same body return the one
            // already there.
            return body.GetComponent<CounterState>() ?? body.gameObject.AddComponent<CounterState>();
        }

        public static void TryCounter(DamageReport report)
        {
            // Only the server decides counters, since that is where the projectile is fired. A
            // null prefab means Init found no base projectile.
            if (!NetworkServer.active || !prefab || report == null || report.damageInfo == null) return;
            CharacterBody body = report.victimBody;
            CharacterBody attacker = report.attackerBody;
            // Self-inflicted hits and hits with no attacker body never trigger a counter.
            if (!Sfx.IsPepsiman(body) || !attacker || attacker == body) return;
            // Damage-over-time ticks are skipped, so a lingering effect can't keep throwing cans.
            if (report.damageInfo.dotIndex != DotController.DotIndex.None) return;

            Vector3 delta = attacker.corePosition - body.corePosition;
            // Squared distances avoid a square root. With MinRange at 8 the bound is 64, so an
            // attacker 7 m away (49) counts as too close and nothing is thrown.
            if (delta.sqrMagnitude < MinRange * MinRange) return;

            CounterState state = StateOf(body);
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            // Either an Uppercut running on the "Weapon" machine or a grace deadline still in the
            // future is enough.
            bool inUppercutOrGrace = (weapon && weapon.state is Uppercut) || Time.time < state.graceUntil;
            if (!inUppercutOrGrace) return;
            if (Time.time < state.nextFire) return;

            // With MaxPerSecond at 3, the next fire is set 0.333 s ahead. The cooldown is stored
            // before Fire runs, so a hit whose Fire returns early still uses up the slot.
            state.nextFire = Time.time + 1f / Mathf.Max(0.1f, MaxPerSecond);
            Fire(body);
        }

        private static void Fire(CharacterBody owner)
        {
            if (!ProjectileManager.instance || !owner.inputBank) return;

            Vector3 origin = owner.corePosition + Vector3.up * 0.4f;
            Vector3 rayOrigin = owner.inputBank.aimOrigin;
            Vector3 look = owner.inputBank.aimDirection;

            Vector3 direction = look;
            // The ray starts at the aim origin and tests world and precise entity layers out to
            // canShotRange. On a hit, the can is turned from its own launch origin toward the hit
            // point, so it converges on what the aim ray struck.
            if (Physics.Raycast(rayOrigin, look, out RaycastHit hit, StaticValues.canShotRange, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 toHit = hit.point - origin;
                // A hit point within 3 m of the launch origin keeps the raw aim direction, so
                // something right beside the body doesn't bend the shot sharply.
                if (toHit.magnitude > 3f)
                {
                    direction = toHit.normalized;
                }
            }

            // The can spawns 1 m ahead of the origin along the final direction. Its damage is the
            // owner's damage stat times canShotDamage, and crit is rolled by the owner.
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = origin + direction * 1f,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = owner.gameObject,
                damage = owner.damage * StaticValues.canShotDamage,
                force = 600f,
                crit = owner.RollCrit()
            };
            ProjectileManager.instance.FireProjectile(info);
            PepsimanPlugin.Log.LogInfo("[Pepsiman] counter can fired: dir " + direction.ToString("F2") + " (aim " + look.ToString("F2") + ")");
        }

        public static void UppercutEnded(CharacterBody body)
        {
            if (!body) return;
            // With GraceSeconds at 0.3 and the uppercut ending at time 10, ranged hits until time
            // 10.3 still count.
            StateOf(body).graceUntil = Time.time + GraceSeconds;
        }
    }

    public class CounterState : MonoBehaviour
    {
        public float graceUntil;
        /// <summary>
        /// nextFire starts at 0, so the cooldown never blocks the first qualifying hit on a fresh
        /// body.
        /// </summary>
        public float nextFire;
    }

    public class CanTumble : MonoBehaviour
    {
        private void Start()
        {
            Sfx.Play("machine_throw", this.transform.position, 1f, 0.06f, 0f);
        }

        private void Update()
        {
            // 720 degrees per second is two full turns each second around the can's local Y axis,
            // independent of frame rate.
            this.transform.Rotate(0f, 720f * Time.deltaTime, 0f, Space.Self);
        }
    }
}
