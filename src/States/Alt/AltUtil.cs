using EntityStates;
using RoR2;
using UnityEngine;

namespace PepsimanMod.States.Alt
{
    /// <summary>Shared helpers for the alternate skill states.</summary>
    internal static class AltUtil
    {
        /// <summary>Aim direction flattened onto the ground plane; falls back to the body's forward.</summary>
        public static Vector3 FlatAim(BaseState s)
        {
            Ray ray = s.GetAimRay();
            Vector3 flat = new Vector3(ray.direction.x, 0f, ray.direction.z);
            // Looking straight up or down leaves almost no horizontal part to normalize, so the
            // body's facing is used instead.
            if (flat.sqrMagnitude < 0.0001f)
                flat = ((EntityState)s).transform.forward;
            return flat.normalized;
        }

        /// <summary>Spawns the omni explosion effect at a position.</summary>
        public static void Burst(Vector3 position, float scale)
        {
            // The effect prefab is looked up on every call; if it fails to load, no effect is
            // spawned and nothing is thrown.
            GameObject fx = LegacyResourcesAPI.Load<GameObject>(OmniFx);
            if (fx)
                EffectManager.SpawnEffect(fx, new EffectData { origin = position, scale = scale }, true);
        }

        public static readonly string OmniFx = "Prefabs/Effects/OmniEffect/OmniExplosionVFX";
    }
}
