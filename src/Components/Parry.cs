using System;
using PepsimanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public static class Parry
    {
        /// <summary>
        /// Colliders beyond 48 in the sphere are ignored for that sweep.
        /// </summary>
        static readonly Collider[] buffer = new Collider[48];

        //Impact effect from the game's own assets, loaded on first use.
        static GameObject effect;

        //Returns how many projectiles this swing destroyed. Fizz gained is capped by
        //fizzLeft, which the whole swing shares.
        public static int Sweep(CharacterBody attacker, Vector3 center, float radius, ref float fizzLeft)
        {
            if (!NetworkServer.active || !attacker || !attacker.teamComponent) return 0;

            var myTeam = attacker.teamComponent.teamIndex;
            int found = Physics.OverlapSphereNonAlloc(center, radius, buffer,
                LayerIndex.projectile.mask, QueryTriggerInteraction.Collide);

            int destroyed = 0;
            for (int i = 0; i < found; i++)
            {
                var col = buffer[i];
                buffer[i] = null;   //keep no references to colliders between sweeps
                if (!col) continue;

                // The parent lookup lets child colliders of a projectile count.
                var projectile = col.GetComponentInParent<ProjectileController>();
                if (!projectile || !projectile.teamFilter) continue;
                // Projectiles with no team are left alone, as well as the attacker's own.
                if (projectile.teamFilter.teamIndex == myTeam || projectile.teamFilter.teamIndex == TeamIndex.None) continue;

                if (Denied(projectile.gameObject.name)) continue;

                // The position is read before the object is destroyed.
                Vector3 at = projectile.transform.position;
                NetworkServer.Destroy(projectile.gameObject);
                destroyed++;
                Burst(at);
            }

            if (destroyed > 0)
            {
                // With ParryFizz 0.5, three destroyed and fizzLeft 1, the gain is 1 and fizzLeft
                // drops to 0. The sound below plays even when no fizz is left.
                float gain = Mathf.Min(destroyed * PepsimanPlugin.ParryFizz, fizzLeft);
                fizzLeft -= gain;
                if (gain > 0f && attacker.TryGetComponent<FizzTracker>(out var fizz)) fizz.Add(gain);
                Sfx.Play("punch_hit", attacker.corePosition, 0.8f, 0.06f);
                if (Melee.Debug) PepsimanPlugin.Log.LogInfo("[Parry] destroyed " + destroyed + " projectile(s)");
            }

            return destroyed;
        }

        //What the radius actually contains, for debugging. Every collider in reach that
        //belongs to a projectile, whether it is on the projectile layer, its team and
        //whether the denylist drops it.
        public static void Diagnose(CharacterBody attacker, Vector3 center, float radius)
        {
            var log = PepsimanPlugin.Log;
            var mine = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.None;

            log.LogInfo("[ParryTest] center " + center.ToString("F1") + " radius " + radius.ToString("F1")
                        + " projectile layer " + LayerIndex.projectile.intVal
                        + " mask " + LayerIndex.projectile.mask.value + " my team " + mine);

            //Every layer, not just projectile, so a wrong guess on what the layer is
            //named cannot hide the thing being looked for.
            var hits = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide);
            int onLayer = 0;
            foreach (var col in hits)
            {
                var projectile = col.GetComponentInParent<ProjectileController>();
                if (!projectile) continue;

                // Tests the collider's layer bit against the projectile mask.
                bool inMask = ((1 << col.gameObject.layer) & LayerIndex.projectile.mask.value) != 0;
                if (inMask) onLayer++;

                log.LogInfo("[ParryTest]   collider " + col.name + " layer " + col.gameObject.layer
                            + " trigger " + col.isTrigger
                            + " projectile " + projectile.gameObject.name
                            + " team " + (projectile.teamFilter ? projectile.teamFilter.teamIndex.ToString() : "no filter")
                            + " inMask " + inMask + " denied " + Denied(projectile.gameObject.name));
            }

            log.LogInfo("[ParryTest] " + hits.Length + " colliders in range, " + onLayer
                        + " projectile colliders on the projectile layer");
        }

        //Substring, case insensitive.
        static bool Denied(string projectileName)
        {
            var list = PepsimanPlugin.ParryDenylist;
            for (int i = 0; i < list.Length; i++)
                if (projectileName.IndexOf(list[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        static void Burst(Vector3 position)
        {
            // A failed load is retried on the next burst.
            if (!effect) effect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniImpactVFX");
            if (!effect) return;
            EffectManager.SpawnEffect(effect, new EffectData { origin = position, scale = 0.8f }, true);
        }
    }
}
