/*
 * Plays a looping music voice per body through NativeMixer: the boss track while the teleporter
 * charges, the stage track otherwise. A track change first fades the old voice out, then starts
 * the new one. Voices of the same track copy a shared leader's playback position so they stay in
 * sync. Each frame, volume and audible range rise with fizz stacks, the sound is placed by the
 * body's position, and gain is divided by the square root of the instance count.
 */
using BepInEx.Logging;
using PepsimanMod.Modules;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace PepsimanMod.Components
{
    public class FizzMusic : MonoBehaviour
    {
        // tuning
        private const float quietestVolume = 0.30f;
        private const float volumePerSecond = 0.6f;
        private const float rangePerSecond = 40f;
        private const float switchFadePerSecond = 1.5f;

        /// <summary>
        /// Holds the enabled instances; their count drives the loudness normalization in Update.
        /// </summary>
        static readonly List<FizzMusic> all = new List<FizzMusic>();
        // keyed by track so a new voice joins the playing position instead of starting over
        static readonly Dictionary<string, Voice> leaders = new Dictionary<string, Voice>();

        CharacterBody body;
        Voice voice;
        string current;
        float volume;
        float maxDistance = 20f;
        float switchFade = 1f;

        void OnEnable() => all.Add(this);
        void Awake() { body = GetComponent<CharacterBody>(); if (!Sfx.MusicEnabled) enabled = false; }
        void SpawnVoice() { if (body) Sfx.Play("voice_spawn", body); }

        string WantedTrack()
        {
            var t = TeleporterInteraction.instance;
            return t && t.isCharging ? "boss" : Sfx.StageTrack();
        }

        void Update()
        {
            if (!body) return;
            string wanted = WantedTrack();
            bool switching = wanted != current;
            // current starts null, so the first Update counts as a switch: switchFade falls from 1
            // to 0 at 1.5/s, and the first track starts after about 0.67 s.
            switchFade = Mathf.MoveTowards(switchFade, switching ? 0f : 1f,
                switchFadePerSecond * Time.deltaTime);
            if (switching && switchFade <= 0f)
            {
                if (voice != null) voice.Stop();
                current = wanted;
                var clip = Sfx.GetMusic(wanted);
                voice = clip != null ? NativeMixer.Play(clip, 0, 0, 1, true) : null;
                // join the track's current position so every Pepsiman plays in sync
                if (voice != null)
                {
                    // A leader that has finished is replaced by the new voice. A live leader's
                    // position is copied, so the new voice joins mid-track.
                    if (leaders.TryGetValue(wanted, out var leader) && leader != null && !leader.done)
                        voice.pos = leader.pos;
                    else
                        leaders[wanted] = voice;
                }
            }
            if (voice == null) return;
            bool alive = !body.healthComponent || body.healthComponent.alive;
            // A dead body gets a volume target of 0, so its music fades out at volumePerSecond.
            float fizz = alive ? Mathf.Clamp01(body.GetBuffCount(Buffs.fizz) / (float)StaticValues.maxFizz) : 0f;
            float wantedVolume = alive ? Mathf.Lerp(quietestVolume, 1f, fizz) * Sfx.MusicVolume : 0f;
            float wantedDistance = Mathf.Lerp(20f, 90f, fizz);
            volume = Mathf.MoveTowards(volume, wantedVolume, volumePerSecond * Time.deltaTime);
            maxDistance = Mathf.MoveTowards(maxDistance, wantedDistance, rangePerSecond * Time.deltaTime);
            Sfx.Spatial(body.corePosition, Mathf.Lerp(6f, 20f, fizz), maxDistance, out float gain, out float pan);
            // Dividing by the square root of the count keeps combined loudness down; with 4
            // instances, each plays at half gain.
            float scale = gain * volume * switchFade / Mathf.Sqrt(Mathf.Max(1, all.Count));
            voice.gainL = scale * Sfx.LeftPan(pan);
            voice.gainR = scale * Sfx.RightPan(pan);
        }

        void OnDisable() => all.Remove(this);
        void OnDestroy() { if (voice != null) voice.Stop(); }
    }
}
