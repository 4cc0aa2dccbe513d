using PepsimanMod.Modules;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Plays a jingle when a Pepsiman display body appears on the select screen.
    public class SelectJingle : MonoBehaviour
    {
        /// <summary>
        /// Starts 10 s in the past, so the first body plays even at time zero.
        /// </summary>
        private static float lastPlayed = -10f;

        private void Start()
        {
            // Global rather than per component: several bodies appearing together play it
            // only once every two seconds.
            if (Time.unscaledTime - lastPlayed < 2f)
            {
                return;
            }
            // Unscaled time, so a paused or slowed game does not stretch the two seconds.
            lastPlayed = Time.unscaledTime;
            Sfx.Play2D("jingle", 0.9f);
        }
    }
}
