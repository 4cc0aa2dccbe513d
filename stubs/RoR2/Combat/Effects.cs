// Stand-in for the game's effect spawning (EffectManager/EffectData/EffectComponent), Util's math helpers and
// the Xoroshiro128Plus random generator.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public GameObject rootObject;
        public short modelChildIndex = -1;
        public float genericFloat;
        public uint genericUInt;
        public bool genericBool;
        public void SetNetworkedObjectReference(GameObject obj) { rootObject = obj; }
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    // Marks an effect prefab; applyScale scales the spawned effect by EffectData.scale.
    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public EffectData effectData;
    }

    public static class EffectManager
    {
        // Spawns a copy of the effect prefab at the data's origin; it removes itself after a while.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit argument is ignored, so the effect is only spawned locally. The game's
            // EffectManager sends the effect to clients when transmit is set.
            if (!effectPrefab || effectData == null) return;
            GameObject fx = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = fx.GetComponent<EffectComponent>();
            if (ec)
            {
                ec.effectData = effectData.Clone();
                if (ec.applyScale) fx.transform.localScale = Vector3.one * effectData.scale;
                // Only parentToReferencedTransform is honoured here, and only against rootObject
                // itself. positionAtReferencedTransform and modelChildIndex are ignored, while the
                // game's EffectComponent uses them to place the effect at the referenced child.
                if (ec.parentToReferencedTransform && effectData.rootObject) fx.transform.SetParent(effectData.rootObject.transform, true);
            }
            // Every prefab without a DestroyOnTimer gets a 3 s one here. The game's EffectManager
            // adds no timer and leaves lifetime to the prefab's own components.
            if (!fx.GetComponent<DestroyOnTimer>()) fx.AddComponent<DestroyOnTimer>().duration = 3f;
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
    }

    public static class Util
    {
        // LookRotation that tolerates a zero or vertical direction.
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-12f) return Quaternion.identity;
            Vector3 up = Mathf.Abs(Vector3.Dot(forward.normalized, Vector3.up)) > 0.9999f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(forward, up);
        }
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude < 1e-12f ? Quaternion.identity : Quaternion.LookRotation(forward, upwards);
    }

    // The game's seeded generator (xoroshiro128+).
    public class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

        public void ResetSeed(ulong seed)
        {
            // splitmix64 seeds the two words.
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = (x += 0x9E3779B97F4A7C15UL);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, r = a + b;
                b ^= a;
                s0 = ((a << 55) | (a >> 9)) ^ b ^ (b << 14);
                s1 = (b << 36) | (b >> 28);
                return r;
            }
        }
        public uint nextUint => (uint)nextUlong;
        public int nextInt => (int)nextUlong;
        public bool nextBool => (nextUlong & 1) != 0;
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1UL << 24));
        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }
}
