using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    public static class Movement
    {
        const float PickerRange = 7f;

        static float nextScan;
        static bool panelOpen;
        static PickupPickerController[] pickers = new PickupPickerController[0];

        //One scan feeds every body in the game, so the answer is cached for a beat.
        public static bool PickerNearby(Vector3 position)
        {
            if (!PepsimanPlugin.PauseNearPickers) return false;

            // Unscaled time keeps the cache refreshing while timescale is zero. A new picker can
            // go unseen for up to 0.4 seconds.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.4f;
                panelOpen = Object.FindObjectOfType<RoR2.UI.PickupPickerPanel>();
                pickers = Object.FindObjectsOfType<PickupPickerController>();
            }

            // An open picker panel anywhere counts as nearby for every position.
            if (panelOpen) return true;

            for (int i = 0; i < pickers.Length; i++)
            {
                var picker = pickers[i];
                if (picker && picker.available &&
                    (picker.transform.position - position).sqrMagnitude < PickerRange * PickerRange)
                    return true;
            }

            return false;
        }

        //Aim decides which way is forward. Input can pull you off it to either side, but
        //it can never steer you away from where you are looking.
        public static Vector3 Forced(Vector3 aim, Vector3 input)
        {
            // Aim along +z with input fully right gives (1,0,1) normalized, a 45 degree turn at
            // most. Backward input leaves plain forward. Aim near vertical passes the input
            // through unchanged.
            Vector3 forward = new Vector3(aim.x, 0f, aim.z);
            if (forward.sqrMagnitude < 0.0001f) return input;
            forward.Normalize();

            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float side = Mathf.Clamp(Vector3.Dot(input, right), -1f, 1f);
            return (forward + right * side).normalized;
        }
    }
}
