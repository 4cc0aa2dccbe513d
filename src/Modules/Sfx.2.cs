using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using PepsimanMod.Components;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Sounds from PepsimanMod/Sounds/ with a manifest.json mapping each role to files: the
    /// "game" list is used, or the "fallback" list when that is empty. Clips play through the
    /// native mixer with distance falloff and stereo pan. Roles with no entry - or no file - stay
    /// silent.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Only roles that loaded at least one clip get an entry, so a missing key means silence.
        /// </summary>
        private static readonly Dictionary<string, Clip[]> roles = new Dictionary<string, Clip[]>();
        /// <summary>
        /// The index last picked per role, used to avoid playing the same clip twice in a row.
        /// </summary>
        private static readonly Dictionary<string, int> last = new Dictionary<string, int>();
        /// <summary>
        /// Roles already logged once, so the first-play diagnostic appears only once per role.
        /// </summary>
        private static readonly HashSet<string> played = new HashSet<string>();
        private static readonly Dictionary<string, float> lastTime = new Dictionary<string, float>();
        private static readonly Dictionary<string, Clip> music = new Dictionary<string, Clip>();
        private static readonly string[] stageTracks = { "stage1", "stage2", "stage3", "stage4" };
        /// <summary>Whole-theme music requested (config 'MusicEnabled').</summary>
        public static bool MusicEnabled = true;
        public static float MusicVolume = 0.8f;

        /// <summary>Sound effect and voice volume (0 to 1), updated live when the setting changes.</summary>
        public static float SfxVolume = 0.8f;

        /// <summary>
        /// The music track for the current stage, cycling through the stage tracks by the
        /// number of stages cleared.
        /// </summary>
        public static string StageTrack()
        {
            int n = Run.instance ? Run.instance.stageClearCount : 0;
            // Abs guards the modulo against a negative count; e.g. 5 stages cleared gives index 1,
            // "stage2".
            return stageTracks[Mathf.Abs(n) % stageTracks.Length];
        }

        /// <summary>A theme track from PepsimanMod/Sounds/music/ (loaded once), or null.</summary>
        public static Clip GetMusic(string name)
        {
            // musicDir stays null until Init gets past the manifest, headless and mixer checks, so
            // music is off otherwise.
            if (!MusicEnabled || musicDir == null) return null;
            if (music.TryGetValue(name, out var c)) return c;
            string p = Path.Combine(musicDir, name + ".wav");
            c = File.Exists(p) ? Clip.Load(p) : null;
            // A missing file is cached as null, so the disk is not searched again for that name.
            music[name] = c;
            return c;
        }

        private static string musicDir;

        /// <summary>True for a body spawned from the Pepsiman body prefab.</summary>
        public static bool IsPepsiman(CharacterBody body) => body && body.name != null &&
                                                             body.name.StartsWith("PepsimanBody");

        public static void Init()
        {
            var plugin = PepsimanPlugin.instance;
            var enabledSetting = plugin.Config.Bind("Audio", "MusicEnabled", true,
                "Play Pepsiman's theme from each Pepsiman, louder and farther-reaching with more Fizz.");
            var volume = plugin.Config.Bind("Audio", "MusicVolume", 0.8f,
                new ConfigDescription("Theme music volume (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            MusicEnabled = enabledSetting.Value;
            MusicVolume = volume.Value;
            var sfxVol = plugin.Config.Bind("Audio", "SfxVolume", 0.8f,
                new ConfigDescription("Sound effect and voice volume (0 to 1).", new AcceptableValueRange<float>(0f, 1f)));
            SfxVolume = sfxVol.Value;
            sfxVol.SettingChanged += (s, e) => SfxVolume = sfxVol.Value;
            enabledSetting.SettingChanged += (s, e) => MusicEnabled = enabledSetting.Value;
            volume.SettingChanged += (s, e) => MusicVolume = volume.Value;
            string dir = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "Sounds");
            string manifestPath = Path.Combine(dir, "manifest.json");
            // Without a manifest no roles load, no music folder is set and the event hooks below
            // are never attached.
            if (!File.Exists(manifestPath))
            {
                PepsimanPlugin.Log.LogWarning($"[Pepsiman] no sound manifest at {manifestPath} - silent");
                return;
            }

            // Headless runs have no audio output; sounds stay off.
            if (Application.isBatchMode)
            {
                PepsimanPlugin.Log.LogInfo("[Pepsiman] headless: audio disabled");
                return;
            }
            // If the native mixer fails to start, nothing is loaded or hooked.
            if (!NativeMixer.Start()) return;
            // Clips are cached by file name, so a file shared by several roles loads once and is
            // counted once.
            var cache = new Dictionary<string, Clip>();
            int clipCount = 0;
            foreach (var pair in ParseManifest(File.ReadAllText(manifestPath)))
            {
                var list = new List<Clip>();
                foreach (var file in pair.Value)
                {
                    if (!cache.TryGetValue(file, out var clip))
                    {
                        string path = Path.Combine(dir, file);
                        clip = File.Exists(path) ? Clip.Load(path) : null;
                        cache[file] = clip;
                        if (clip != null) clipCount++;
                    }
                    if (clip != null) list.Add(clip);
                }
                if (list.Count > 0) roles[pair.Key] = list.ToArray();
            }
            musicDir = Path.Combine(dir, "music");
            // Preloads these two tracks into the music cache and logs their lengths; GetMusic
            // returns null while music is disabled.
            foreach (var name in new[] { "stage1", "boss" })
            {
                var clip = GetMusic(name);
                PepsimanPlugin.Log.LogInfo($"[Pepsiman] music '{name}': {(clip != null ? clip.length.ToString("F1") + " s" : "missing")}");
            }
            PepsimanPlugin.Log.LogInfo(
                $"[Pepsiman] theme music: {(MusicEnabled ? (Directory.Exists(musicDir) ? "tracks in " + musicDir : "no music folder") : "disabled")}");
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] sounds: {clipCount} clips, {roles.Count} roles");
            // Character-select jingle lives on the lobby/select display prefab.
            if ((UnityEngine.Object)Prefabs.displayPrefab
                && !Prefabs.displayPrefab.GetComponent<SelectJingle>())
                Prefabs.displayPrefab.AddComponent<SelectJingle>();
            GlobalEventManager.onClientDamageNotified += OnClientDamage;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBuffFirstStackGained += OnBuffGained;
        }

        /// <summary>Plays the first clip of a role without position (no falloff or pan).</summary>
        public static void Play2D(string role, float volume = 1f)
        {
            if (!roles.TryGetValue(role, out var list) || list.Length == 0) return;
            // The same gain goes to both channels, i.e. centered with no falloff.
            NativeMixer.Play(list[0], volume * SfxVolume, volume * SfxVolume);
        }

        /// <summary>Plays a random clip for a role at a world position.</summary>
        /// <param name="pitchJitter">Random +/- pitch spread around 1 (repeats sound organic).</param>
        /// <param name="minGap">Minimum seconds between plays of this role (0 = unlimited).</param>
        public static void Play(string role, Vector3 position, float volume = 1f, float pitchJitter = 0.06f, float minGap = 0f)
        {
            if (!roles.TryGetValue(role, out var list) || list.Length == 0) return;
            // The gap timestamp is updated even when the sound later turns out to be out of
            // earshot, so throttling still applies.
            if (minGap > 0f && lastTime.TryGetValue(role, out float t) && Time.time - t < minGap) return;
            lastTime[role] = Time.time;
            int pick = UnityEngine.Random.Range(0, list.Length);
            // Skips an immediate repeat by stepping to the next clip, e.g. with 3 clips a repeated
            // 2 becomes 0.
            if (list.Length > 1 && last.TryGetValue(role, out int prev) && prev == pick)
                pick = (pick + 1) % list.Length;
            last[role] = pick;
            Spatial(position, 12f, 70f, out var gain, out var pan);
            gain *= volume * SfxVolume;
            if (gain <= 0.001f) return; // beyond earshot
            if (played.Add(role))
                PepsimanPlugin.Log.LogInfo($"[Pepsiman] first sound for '{role}' (gain {gain:F2}, clip {list[pick].length:F2} s)");
            NativeMixer.Play(list[pick], gain * LeftPan(pan), gain * RightPan(pan),
                1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter));
        }

        /// <summary>Constant power left channel gain for a pan in [-1, 1].</summary>
        public static float LeftPan(float pan) => Mathf.Cos((pan + 1f) * Mathf.PI * 0.25f);

        /// <summary>Constant power right channel gain for a pan in [-1, 1].</summary>
        public static float RightPan(float pan) => Mathf.Sin((pan + 1f) * Mathf.PI * 0.25f);

        /// <summary>
        /// Distance falloff and left/right pan for a world position, relative to the run's camera.
        /// Full volume out to minDistance, silence beyond maxDistance, pan by the bearing's dot
        /// with the camera's right (shallow - gameplay audio should read, not shout).
        /// </summary>
        public static void Spatial(Vector3 position, float minDistance, float maxDistance,
            out float gain, out float pan)
        {
            gain = 1f;
            pan = 0f;
            Transform cam = null;
            // Uses the first rig with a scene camera and falls back to Camera.main; with no camera
            // the sound plays centered at full gain.
            foreach (var c in CameraRigController.readOnlyInstancesList)
                if ((UnityEngine.Object)c && (UnityEngine.Object)c.sceneCam) { cam = c.sceneCam.transform; break; }
            if (!cam && (UnityEngine.Object)Camera.main) cam = Camera.main.transform;
            if (!cam) return;
            Vector3 to = position - (Vector3)cam.position;
            float d = to.magnitude;
            // Linear falloff; with the 12 and 70 used by Play, a distance of 41 gives 1 - 29/58 =
            // 0.5.
            gain = d <= minDistance ? 1f : d >= maxDistance ? 0f
                : 1f - (d - minDistance) / (maxDistance - minDistance);
            // Pan is scaled to at most 0.7, never hard left or right, and skipped within 1 unit
            // where the direction is unstable.
            if (d > 1f) pan = Mathf.Clamp(Vector3.Dot(to / d, (Vector3)cam.right), -1f, 1f) * 0.7f;
        }

        public static void Play(string role, CharacterBody at, float volume = 1f, float pitchJitter = 0.06f, float minGap = 0f)
        {
            if (at) Play(role, at.corePosition, volume, pitchJitter, minGap);
        }

        private static void OnClientDamage(DamageDealtMessage msg)
        {
            if (msg == null) return;
            var victim = msg.victim ? msg.victim.GetComponent<CharacterBody>() : null;
            var attacker = msg.attacker ? msg.attacker.GetComponent<CharacterBody>() : null;
            // Self-damage is excluded, so a Pepsiman hurting itself plays no hurt sound and no hit
            // sound.
            if (IsPepsiman(victim) && victim != attacker)
                Play("hurt", victim, 1f, 0.05f, 0.25f);
            if (!IsPepsiman(attacker) || attacker == victim) return;
            // Hit sound picked from the attacker's current attack state.
            string hit = null;
            // The first matching state machine decides the hit sound; damage from any other state
            // makes no hit sound.
            foreach (var esm in attacker.GetComponents<RoR2.EntityStateMachine>())
            {
                if (esm.state is States.Punch p) { hit = p.IsKick ? "kick_hit" : "punch_hit"; break; }
                if (esm.state is States.Uppercut) { hit = "uppercut_hit"; break; }
                if (esm.state is States.Slide) { hit = "punch_hit"; break; }
            }
            if (hit != null) Play(hit, msg.position, 1f, 0.06f, 0.05f);
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!IsPepsiman(body)) return;
            // Each component is added only if absent, so starting the same body again adds no
            // duplicates.
            if (!body.GetComponent<FizzMusic>()) body.gameObject.AddComponent<FizzMusic>();
            if (!body.GetComponent<ArmorGlow>()) body.gameObject.AddComponent<ArmorGlow>();
            if (!body.GetComponent<PepsimanSfxDriver>()) body.gameObject.AddComponent<PepsimanSfxDriver>();
            if (body.isPlayerControlled)
            {
                Play("jingle", body, 1f, 0f, 0f);
                // The spawn voice is scheduled to begin 0.2 s after the jingle clip just picked would
                // end; with no jingle clip it starts after 0.2 s.
                body.GetComponent<FizzMusic>()?.Invoke("SpawnVoice", ClipLength("jingle") + 0.2f);
            }
        }

        /// <summary>Fizz cue when a Pepsiman gains the Fizz buff.</summary>
        private static void OnBuffGained(CharacterBody body, BuffDef buff)
        {
            if (buff == Buffs.fizz && IsPepsiman(body))
                Play("fizz_gain", body, 0.8f, 0.05f, 0.5f);
        }

        /// <summary>
        /// Minimal parser for the manifest's "roles" object: each entry maps a role name to
        /// {"game": ["file", ...], "fallback": ["file", ...]} with no nested structures.
        /// </summary>
        private static Dictionary<string, string[]> ParseManifest(string json)
        {
            var result = new Dictionary<string, string[]>();
            // Not a full JSON parser: it finds the first "roles" text anywhere and assumes
            // well-formed input where quotes are never escaped.
            int start = json.IndexOf("\"roles\"", StringComparison.Ordinal);
            if (start < 0) return result;
            int pos = json.IndexOf('{', start) + 1;
            while (true)
            {
                int q1 = json.IndexOf('"', pos);
                if (q1 < 0) break;
                int q2 = json.IndexOf('"', q1 + 1);
                string role = json.Substring(q1 + 1, q2 - q1 - 1);
                // The brace-depth scan finds the role object's matching closing brace, so nested
                // braces inside it are included.
                int open = json.IndexOf('{', q2);
                int close = open;
                int depth = 0;
                for (int i = open; i < json.Length; i++)
                {
                    if (json[i] == '{') depth++;
                    else if (json[i] == '}') { depth--; if (depth == 0) { close = i; break; } }
                }
                string body = json.Substring(open, close - open + 1);
                var files = new List<string>();
                files.AddRange(ReadArray(body, "game"));
                // The fallback list is read only when the game list is empty or absent.
                if (files.Count == 0) files.AddRange(ReadArray(body, "fallback"));
                // A repeated role name overwrites the earlier entry.
                result[role] = files.ToArray();
                pos = close + 1;
                int nextQ = json.IndexOf('"', pos), nextRole = json.IndexOf('}', pos);
                // A closing brace before the next quote ends the roles object.
                if (nextQ < 0 || (nextRole >= 0 && nextRole < nextQ)) break; // end of the roles object
            }
            return result;
        }

        /// <summary>Every quoted file name in the "key": [ ... ] array inside one role's object.</summary>
        private static List<string> ReadArray(string body, string key)
        {
            var list = new List<string>();
            int k = body.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return list;
            int open = body.IndexOf('[', k);
            // Assumes the array holds no ']' inside file names.
            int close = body.IndexOf(']', open);
            string arr = body.Substring(open + 1, close - open - 1);
            int pos = 0;
            while (true)
            {
                int q1 = arr.IndexOf('"', pos);
                if (q1 < 0) break;
                int q2 = arr.IndexOf('"', q1 + 1);
                list.Add(arr.Substring(q1 + 1, q2 - q1 - 1));
                pos = q2 + 1;
            }
            return list;
        }

        /// <summary>Seconds of the role's clip last picked to play, its first before any (0 if none or unloaded).</summary>
        public static float ClipLength(string role)
        {
            if (!roles.TryGetValue(role, out var list) || list.Length == 0) return 0f;
            return list[last.TryGetValue(role, out int pick) ? pick : 0].length;
        }
    }
}
