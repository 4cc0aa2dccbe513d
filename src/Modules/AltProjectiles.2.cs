/*
 * Creates the alt kit's two projectile prefabs. Each is a clone of the first base-game projectile
 * that loads from a candidate list, retuned for speed, gravity, blast radius and ghost model. Fire
 * launches any such prefab through ProjectileManager. The clone names match the prefixes
 * AltHooks.OnDamage checks when it awards Fizz.
 */
using System.Collections.Generic;
using PepsimanMod.Components;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace PepsimanMod.Modules
{
    // Alt projectiles: Can Toss (straight) and Lob (falling)
    public static class AltProjectiles
    {
        /// <summary>
        /// These strings become the clone names, and AltHooks matches them by prefix.
        /// </summary>
        public const string CanTossName = "PepsimanCanToss";
        public const string LobName = "PepsimanLobCan";

        public static GameObject canToss;
        public static GameObject lob;
        /// <summary>
        /// Holds only prefabs that were built; a skill whose base failed to load adds nothing.
        /// </summary>
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();

        public static void Init()
        {
            // both get the can model as their ghost
            canToss = Make(CanTossName,
                new[] { "Prefabs/Projectiles/MageFireboltBasic", "Prefabs/Projectiles/FMJ" },
                75f, false, 0f);
            lob = Make(LobName,
                new[] { "Prefabs/Projectiles/CommandoGrenadeProjectile" },
                38f, true, 7f);
        }

        private static GameObject Make(string name, string[] candidates, float speed, bool gravity, float blastRadius)
        {
            GameObject basePrefab = null;
            string used = null;
            foreach (var c in candidates)
            {
                basePrefab = LegacyResourcesAPI.Load<GameObject>(c);
                if (basePrefab) { used = c; break; }
            }
            // Returns null when no candidate loads. Fire later ignores a null prefab, so the skill
            // does nothing.
            if (!basePrefab)
            {
                PepsimanPlugin.Log.LogWarning($"[Pepsiman] no base projectile for {name}, that skill will do nothing");
                return null;
            }
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] {name} based on {used}");

            var proj = PrefabAPI.InstantiateClone(basePrefab, name);
            var simple = proj.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = speed;
                // Raises the lifetime to at least 3 seconds: a base of 1.5 becomes 3, and a base
                // of 5 stays 5.
                simple.lifetime = Mathf.Max(simple.lifetime, 3f);
            }
            var rigid = proj.GetComponent<Rigidbody>();
            if (rigid) rigid.useGravity = gravity;
            var impact = proj.GetComponent<ProjectileImpactExplosion>();
            // Can Toss passes 0, which keeps whatever blast radius the base has.
            if (impact && blastRadius > 0f)
                impact.blastRadius = blastRadius;

            var ctrl = proj.GetComponent<ProjectileController>();
            if (ctrl && ctrl.ghostPrefab)
                ctrl.ghostPrefab = CanProjectile.BuildGhost(ctrl.ghostPrefab, name + "Ghost");

            projectilePrefabs.Add(proj);
            return proj;
        }

        public static void Fire(GameObject prefab, Ray aim, GameObject owner, float damage, bool crit,
            float force = 400f)
        {
            // Does nothing on the client or whenever no ProjectileManager exists yet.
            if (!prefab || !ProjectileManager.instance) return;
            var info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = aim.origin + aim.direction * 1f,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = owner,
                damage = damage,
                force = force,
                crit = crit,
            };
            ProjectileManager.instance.FireProjectile(info);
        }
    }
}
