using PepsimanMod.Modules;
using UnityEngine;

namespace PepsimanMod.Components
{
    //Plays the jingle when started, at most once every two seconds.
    public class SelectJingle : MonoBehaviour
    {
        /// <summary>
        /// Static, so the two-second gap is shared by every instance. Starting at -10 lets the
        /// first Start play.
        /// </summary>
        private static float lastPlayed = -10f;

        private void Start()
        {
            // Unscaled time keeps the gap working while the game is paused.
            if (Time.unscaledTime - lastPlayed < 2f) { return; }
            lastPlayed = Time.unscaledTime;
            Sfx.Play2D("jingle", 0.9f);
        }
    }
}
