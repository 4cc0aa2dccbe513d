/*
 * Input helpers. PickerNearby reports whether an item picker is open or an available one lies
 * within 7 units, caching the scene scan in static fields shared by all callers. Forced turns free
 * input into movement that always runs along the aim direction.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace PepsimanMod.Components
{
    public static class Movement
    {
        private static PickupPickerController[] pickers = new PickupPickerController[0];
        private static float nextScan;
        private const float PickerRange = 7f;

        public static bool PickerNearby(Vector3 position)
        {
            if (!PepsimanPlugin.PauseNearPickers)
            {
                return false;
            }
            // An open picker is covered directly; the scan catches pickers nearby.
            // FindObjectsOfType is too heavy for every input frame, hence the 0.4 s cache.
            if (Object.FindObjectOfType<PickupPickerPanel>())
            {
                return true;
            }
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.4f;
                pickers = Object.FindObjectsOfType<PickupPickerController>();
            }
            foreach (var p in pickers)
            {
                if (p && p.available && (p.transform.position - position).sqrMagnitude < PickerRange * PickerRange)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Input only steers sideways while the forward part stays full: aiming along +z with input
        /// along +x gives right = +x, side 1 and the normalized (1,0,1), a 45-degree heading at
        /// most; a near-vertical aim returns the input unchanged.
        /// </summary>
        public static Vector3 Forced(Vector3 aim, Vector3 input)
        {
            var flat = new Vector3(aim.x, 0f, aim.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                return input;
            }
            flat.Normalize();
            var right = Vector3.Cross(Vector3.up, flat);
            float side = Mathf.Clamp(Vector3.Dot(input, right), -1f, 1f);
            return (flat + right * side).normalized;
        }
    }
}
