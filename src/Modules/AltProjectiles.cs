/*
 * Builds two can projectile prefabs at Init and fires them on request. Each prefab is cloned from
 * the first base prefab that loads from a candidate list. The clone gets its own speed, gravity
 * and blast radius, and its ghost is swapped for a can ghost. Init must run before Fire. If no
 * base loads, the field stays null and Fire does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using R2API;
using RoR2;
using RoR2.Projectile;

namespace PepsimanMod.Modules
{
    // Projectiles cloned from vanilla ones under their own names, with a can ghost.
    public static class AltProjectiles
    {
        /// <summary>
        /// These names also serve as the prefixes that AltHooks.OnDamage matches against inflictor
        /// names.
        /// </summary>
        public const string CanTossName = "PepsimanCanToss";
        public const string LobName = "PepsimanLobCan";

        public static GameObject canToss;
        public static GameObject lob;

        public static void Init()
        {
            // the first base prefab that loads is used
            canToss = Make(CanTossName, new[] { "Prefabs/Projectiles/MageFireboltBasic", "Prefabs/Projectiles/FMJ" }, 75f, false, 0f);
            // The lobbed can falls under gravity at speed 38 and gets a 7-unit blast radius when
            // the base prefab has an impact explosion.
            lob = Make(LobName, new[] { "Prefabs/Projectiles/CommandoGrenadeProjectile" }, 38f, true, 7f);
        }

        private static GameObject Make(string name, string[] candidates, float speed, bool gravity, float blastRadius)
        {
            GameObject basePrefab = null;
            string used = null;
            foreach (string candidate in candidates)
            {
                // The loop stops at the first path that loads, and used records that path for the
                // log line.
                basePrefab = LegacyResourcesAPI.Load<GameObject>(candidate);
                if (basePrefab) { used = candidate; break; }
            }
            if (!basePrefab)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no base projectile for " + name + ", that skill will do nothing");
                // Returning null leaves the skill's prefab empty, so Fire returns early.
                return null;
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] " + name + " based on " + used);

            GameObject clone = PrefabAPI.InstantiateClone(basePrefab, name);

            ProjectileSimple simple = clone.GetComponent<ProjectileSimple>();
            if (simple)
            {
                simple.desiredForwardSpeed = speed;
                // The lifetime is raised to at least 3 s. At speed 75 that is about 225 units of
                // flight.
                simple.lifetime = Mathf.Max(simple.lifetime, 3f);
            }
            Rigidbody rb = clone.GetComponent<Rigidbody>();
            if (rb) rb.useGravity = gravity;

            ProjectileImpactExplosion boom = clone.GetComponent<ProjectileImpactExplosion>();
            if (boom && blastRadius > 0f) boom.blastRadius = blastRadius;

            ProjectileController controller = clone.GetComponent<ProjectileController>();
            // The ghost is replaced only when the base prefab already had one.
            if (controller && controller.ghostPrefab)
                controller.ghostPrefab = CanProjectile.BuildGhost(controller.ghostPrefab, name + "Ghost");

            projectilePrefabs.Add(clone);
            return clone;
        }

        /// <summary>
        /// The projectile spawns one unit along the aim direction from the aim origin. Force
        /// defaults to 400.
        /// </summary>
        public static void Fire(GameObject prefab, Ray aim, GameObject owner, float damage, bool crit, float force = 400f)
        {
            if (!prefab || !ProjectileManager.instance) return;
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = aim.origin + aim.direction * 1f,
                rotation = Util.QuaternionSafeLookRotation(aim.direction),
                owner = owner,
                damage = damage,
                force = force,
                crit = crit
            };
            ProjectileManager.instance.FireProjectile(info);
        }

        /// <summary>
        /// This list collects every clone that Make builds.
        /// </summary>
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
    }
}
