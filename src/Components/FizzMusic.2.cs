using System.Collections.Generic;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Stage music that swells with Fizz: volume and audible range grow with
    // the stack count, heard positionally from the body. Switches to the boss
    // track while the teleporter charges.
    public class FizzMusic : MonoBehaviour
    {
        const float quietestVolume = 0.3f;   // the floor, never silence
        const float volumePerSecond = 0.6f;
        const float rangePerSecond = 40f;
        const float switchFadePerSecond = 1.5f;

        static readonly List<FizzMusic> all = new List<FizzMusic>();
        // Leading voice per track name: a new voice of the same track joins at
        // the leader's position.
        static readonly Dictionary<string, Voice> leaders = new Dictionary<string, Voice>();

        CharacterBody body;
        Voice voice;                           // the playing voice for the wanted track
        string current;
        float volume;
        float maxDistance = 20f;

        /// <summary>
        /// All enabled instances are registered so loudness can be split among them.
        /// </summary>
        void OnEnable() { all.Add(this); }
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Disabling here means the component never plays music while the music setting is off.
            if (!Sfx.MusicEnabled) enabled = false;
        }

        void SpawnVoice()
        {
            if (body) Sfx.Play("voice_spawn", body, 1f);
        }

        string WantedTrack()
        {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (tp && tp.isCharging) return "boss";
            return Sfx.StageTrack();
        }

        // A track fades out completely before the next one starts (no
        // cross-fade): switchFade rides 1 -> 0, switch, 0 -> 1.
        float switchFade = 1f;

        void Update()
        {
            if (!body) return;
            string want = WantedTrack();
            bool switching = want != current;
            // At 1.5 per second a switch fades out over about 0.67 s before the new track starts.
            switchFade = Mathf.MoveTowards(switchFade, switching ? 0f : 1f,
                switchFadePerSecond * Time.deltaTime);

            if (switching && switchFade <= 0f)
            {
                if (voice != null) voice.Stop();
                current = want;
                Clip clip = Sfx.GetMusic(want);
                voice = clip != null ? NativeMixer.Play(clip, 0f, 0f, 1f, true) : null;
                if (voice != null)
                {
                    // A finished leader is replaced, so a new voice only joins a track still
                    // playing.
                    if (leaders.TryGetValue(want, out Voice existing) && existing != null && !existing.done)
                        voice.pos = existing.pos;   // join the track where it had been
                    else leaders[want] = voice;
                }
            }
            if (voice == null) return;

            // A body without a health component is treated as alive.
            bool alive = !body.healthComponent || body.healthComponent.alive;
            float f = alive ? Mathf.Clamp01(body.GetBuffCount(Buffs.fizz) / (float)StaticValues.maxFizz) : 0f;
            // Dead bodies fade to silence; alive ones stay between 30% and full of the music
            // volume.
            float wanted = alive ? Mathf.Lerp(quietestVolume, 1f, f) * Sfx.MusicVolume : 0f;
            float wantedDistance = Mathf.Lerp(20f, 90f, f);

            // Ease volume and range towards their targets instead of stepping.
            volume = Mathf.MoveTowards(volume, wanted, volumePerSecond * Time.deltaTime);
            maxDistance = Mathf.MoveTowards(maxDistance, wantedDistance, rangePerSecond * Time.deltaTime);
            Sfx.Spatial(body.corePosition, Mathf.Lerp(6f, 20f, f), maxDistance,
                out float gain, out float pan);
            // The song is heard from every fizzing body: a crowd of them must
            // not clamp at full level.
            float level = gain * volume * switchFade / Mathf.Sqrt(Mathf.Max(1, all.Count));
            voice.gainL = level * Sfx.LeftPan(pan);
            voice.gainR = level * Sfx.RightPan(pan);

        }

        void OnDisable() { all.Remove(this); }
        void OnDestroy() { if (voice != null) voice.Stop(); }
    }
}
