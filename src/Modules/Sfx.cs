/*
 * Loads the sound clips named in a manifest into per-role pools, loads music tracks from a
 * subfolder on first request, and plays them through NativeMixer with a gain and stereo pan worked
 * out from the local camera. Init reads three config entries, keeps them live through
 * SettingChanged, parses the manifest, starts the mixer, fills the role table and hooks the global
 * damage, body-start and buff events. Play picks a random clip from a role's pool, avoids
 * repeating the last pick and can enforce a minimum gap, and the event handlers map hits, spawns
 * and buff gains to roles. All state is static and shared by every caller, and until Init fills
 * the role table every Play returns without sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// All of the character sound: voice lines and effects listed in Sounds/manifest.json,
    /// and theme music from Sounds/music, played through the native mixer.
    /// </summary>
    public static class Sfx
    {
        public static bool MusicEnabled = true;
        public static float MusicVolume = 0.8f;
        /// <summary>Voice lines and sound effects, 0 to 1.</summary>
        public static float SfxVolume = 0.8f;
        /// <summary>
        /// Maps each role to its loaded clips; a role goes in only when at least one of its files
        /// loaded.
        /// </summary>
        private static readonly Dictionary<string, Clip[]> roles = new Dictionary<string, Clip[]>();
        /// <summary>
        /// Index of the clip last picked per role, used to avoid an immediate repeat and read by
        /// ClipLength.
        /// </summary>
        private static readonly Dictionary<string, int> last = new Dictionary<string, int>();
        /// <summary>
        /// Roles that have already logged their first play, so each role logs once.
        /// </summary>
        private static readonly HashSet<string> played = new HashSet<string>();
        /// <summary>
        /// Time.time of the last play accepted per role, checked against minGap.
        /// </summary>
        private static readonly Dictionary<string, float> lastTime = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer; Unity's GetComponents clears it and refills it on each call.
        /// </summary>
        private static readonly List<EntityStateMachine> machines = new List<EntityStateMachine>();
        /// <summary>
        /// Stays null until Init sets it, and while it is null GetMusic returns null.
        /// </summary>
        private static string musicDir;
        /// <summary>
        /// Caches a null for a missing file as well, so each track name hits the disk at most once.
        /// </summary>
        private static readonly Dictionary<string, Clip> music = new Dictionary<string, Clip>();

        /// <summary>
        /// One of four stage tracks, picked by the number of stages cleared, cycling.
        /// </summary>
        public static string StageTrack()
        {
            // With no Run the count is 0, which gives stage1; after 5 cleared stages, 5 % 4 = 1
            // picks stage2.
            var count = Run.instance ? Run.instance.stageClearCount : 0;
            return stageTracks[Mathf.Abs(count) % stageTracks.Length];
        }

        private static readonly string[] stageTracks = { "stage1", "stage2", "stage3", "stage4" };

        public static Clip GetMusic(string name)
        {
            if (!MusicEnabled || musicDir == null)
            {
                return null;
            }
            // Returns the cached result, including a cached null, before touching the disk.
            if (music.TryGetValue(name, out var clip))
            {
                return clip;
            }
            var path = Path.Combine(musicDir, name + ".wav");
            clip = File.Exists(path) ? Clip.Load(path) : null;
            music[name] = clip;
            return clip;
        }

        /// <summary>Length of the role's clip last picked to play (its first before any) in seconds, or 0.</summary>
        public static float ClipLength(string role)
        {
            return roles.TryGetValue(role, out var clips) && clips.Length > 0 ? clips[last.TryGetValue(role, out var i) ? i : 0].length : 0f;
        }

        public static void Init()
        {
            var plugin = PepsimanPlugin.instance;
            // Both music values, like SfxVolume below, are mirrored into the static fields and
            // kept current by the SettingChanged handlers.
            var musicEnabled = plugin.Config.Bind("Audio", "MusicEnabled", true,
                "Play Pepsiman's theme from each Pepsiman, louder and farther-reaching with more Fizz.");
            var musicVolume = plugin.Config.Bind("Audio", "MusicVolume", 0.8f,
                new ConfigDescription("Theme music volume (0 to 1).",
                    new AcceptableValueRange<float>(0f, 1f)));
            MusicEnabled = musicEnabled.Value;
            MusicVolume = musicVolume.Value;
            var sfxVolume = plugin.Config.Bind("Audio", "SfxVolume", 0.8f,
                new ConfigDescription("Sound effect and voice volume (0 to 1).",
                    new AcceptableValueRange<float>(0f, 1f)));
            SfxVolume = sfxVolume.Value;
            sfxVolume.SettingChanged += delegate { SfxVolume = sfxVolume.Value; };
            musicEnabled.SettingChanged += delegate { MusicEnabled = musicEnabled.Value; };
            musicVolume.SettingChanged += delegate { MusicVolume = musicVolume.Value; };

            // Sound files live in a Sounds folder beside the plugin assembly.
            var sourcesDir = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "Sounds");
            var manifest = Path.Combine(sourcesDir, "manifest.json");
            if (!File.Exists(manifest))
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no sound manifest at " + manifest + " - silent");
                return;
            }
            // This runs after the manifest check, so a missing manifest still logs its warning on
            // a headless server.
            if (Application.isBatchMode)
            {
                // No audio on a headless server.
                PepsimanPlugin.Log.LogInfo("[Pepsiman] headless: audio disabled");
                return;
            }
            Dictionary<string, string[]> parsed;
            try
            {
                // Any parse error, such as a Substring with a negative length from malformed text,
                // is caught and leaves the mod silent.
                parsed = ParseManifest(File.ReadAllText(manifest));
            }
            catch (Exception e)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] bad sound manifest at " + manifest + " (" + e.Message + ") - silent");
                return;
            }
            // If the mixer fails to start, the role table stays empty and no events are hooked, so
            // every later Play returns early.
            if (!NativeMixer.Start())
            {
                return; // loss of sound never costs the game the mod
            }
            // Clips are shared by file name across roles, and count tallies the distinct files
            // that loaded.
            var loadedFiles = new Dictionary<string, Clip>();
            var count = 0;
            foreach (var entry in parsed)
            {
                var pool = new List<Clip>();
                foreach (var name in entry.Value)
                {
                    if (!loadedFiles.TryGetValue(name, out var sound))
                    {
                        var path = Path.Combine(sourcesDir, name);
                        // A missing file is stored as null so it is not looked up again, and it is
                        // left out of every pool.
                        sound = File.Exists(path) ? Clip.Load(path) : null;
                        loadedFiles[name] = sound;
                        count += sound != null ? 1 : 0;
                    }
                    if (sound != null)
                    {
                        pool.Add(sound);
                    }
                }
                // A role whose files all failed to load is not added, so playing it does nothing.
                if (pool.Count > 0)
                {
                    roles[entry.Key] = pool.ToArray();
                }
            }

            musicDir = Path.Combine(sourcesDir, "music");
            // Loading these two tracks here fills the cache and logs their lengths; with music
            // disabled they log as missing, because GetMusic returns null.
            foreach (var track in new[] { "stage1", "boss" })
            {
                PepsimanPlugin.Log.LogInfo("[Pepsiman] music '" + track + "': "
                    + (GetMusic(track) is Clip clip ? clip.length.ToString("F1") + " s" : "missing"));
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] theme music: " + (!MusicEnabled
                ? "disabled"
                : Directory.Exists(musicDir) ? "tracks in " + musicDir : "no music folder"));
            PepsimanPlugin.Log.LogInfo("[Pepsiman] sounds: " + count + " clips, " + roles.Count + " roles");

            // Added only when absent, so running Init again does not stack a second component.
            if (Prefabs.displayPrefab && !Prefabs.displayPrefab.GetComponent<Components.SelectJingle>())
            {
                Prefabs.displayPrefab.AddComponent<Components.SelectJingle>();
            }

            // Hits Pepsiman takes and lands.
            GlobalEventManager.onClientDamageNotified += OnClientDamage;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBuffFirstStackGained += OnBuffGained;
        }

        public static bool IsPepsiman(CharacterBody body)
        {
            // Matches on the name prefix, so spawned copies whose names carry a suffix still
            // count.
            return body && body.name != null && body.name.StartsWith("PepsimanBody");
        }

        /// <summary>Play a random clip of a role, positional and pitch-varied.</summary>
        public static void Play(string role, Vector3 position, float volume = 1f,
                                float pitchJitter = 0.06f, float minGap = 0f)
        {
            if (!roles.TryGetValue(role, out var clips) || clips.Length == 0)
            {
                return;
            }
            // With minGap 0.25 and a last play at t = 10.0, a call at 10.1 is dropped while one at
            // 10.3 plays. The timestamp below is set before the gain check, so a play dropped as
            // inaudible still starts the gap.
            if (minGap > 0f && lastTime.TryGetValue(role, out var lastAt) && Time.time - lastAt < minGap)
            {
                return;
            }
            lastTime[role] = Time.time;
            // The integer Range excludes its upper bound. If the pick equals the last one, it
            // moves to the next index, so with 3 clips a repeated 2 becomes 0.
            var i = UnityEngine.Random.Range(0, clips.Length);
            if (clips.Length > 1 && last.TryGetValue(role, out var prev) && prev == i)
            {
                i = (i + 1) % clips.Length;
            }
            last[role] = i;

            // Voices carry far: the shout is how Pepsiman's presence is heard around a stage.
            Spatial(position, 12f, 70f, out var gain, out var pan);
            gain *= volume * SfxVolume;
            // Beyond 70 units the gain is 0, so distant sounds are skipped entirely instead of
            // played muted.
            if (gain <= 0.001f)
            {
                return;
            }
            // HashSet.Add is true only the first time, so each role logs a single diagnostic line.
            if (played.Add(role))
            {
                PepsimanPlugin.Log.LogInfo("[Pepsiman] first sound for '" + role + "' (gain "
                    + gain.ToString("F2") + ", clip " + clips[i].length.ToString("F2") + " s)");
            }
            // Pitch is 1 plus a random offset within the jitter, so 0.06 gives a pitch from 0.94
            // to 1.06.
            NativeMixer.Play(clips[i], gain * LeftPan(pan), gain * RightPan(pan),
                1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter), false);
        }

        /// <summary>
        /// Equal-power (constant-power) stereo gains for a pan in -1 (left) to 1 (right).
        /// cos/sin keeps the summed power constant across the field.
        /// </summary>
        public static float LeftPan(float pan)
        {
            // The angle runs from 0 to π/2 as pan goes from -1 to 1. Pan -1 gives left 1 and right
            // 0, pan 0 gives about 0.707 on each side, and pan 1 gives left 0 and right 1.
            return Mathf.Cos((pan + 1f) * Mathf.PI * 0.25f);
        }

        public static float RightPan(float pan)
        {
            return Mathf.Sin((pan + 1f) * Mathf.PI * 0.25f);
        }

        /// <summary>
        /// Attenuation and pan for a world position relative to the player's camera: gain
        /// 1 out to minDistance, linear to 0 at maxDistance, pan from the camera's right vector.
        /// </summary>
        public static void Spatial(Vector3 position, float minDistance, float maxDistance, out float gain, out float pan)
        {
            // With no camera found, the sound plays centred at full gain.
            gain = 1f;
            pan = 0f;
            Transform listener = null;
            // The first rig that has a scene camera is used as the listener, with Camera.main as
            // the fallback.
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (rig && rig.sceneCam)
                {
                    listener = rig.sceneCam.transform;
                    break;
                }
            }
            if (!listener && Camera.main)
            {
                listener = Camera.main.transform;
            }
            if (!listener)
            {
                return;
            }
            var offset = position - listener.position;
            var distance = offset.magnitude;
            // With minimum 12 and maximum 70, a distance of 41 gives 1 - 29/58 = 0.5.
            gain = distance <= minDistance ? 1f
                : (distance >= maxDistance ? 0f : 1f - (distance - minDistance) / (maxDistance - minDistance));
            // Pan is left at 0 within 1 unit of the listener. The 0.7 factor keeps it short of
            // fully one-sided: a source directly to the right gives pan 0.7, so left about 0.23
            // and right about 0.97.
            if (distance > 1f)
            {
                pan = Mathf.Clamp(Vector3.Dot(offset / distance, listener.right), -1f, 1f) * 0.7f;
            }
        }

        public static void Play(string role, CharacterBody at, float volume = 1f,
                                float pitchJitter = 0.06f, float minGap = 0f)
        {
            // A destroyed or null body plays nothing; otherwise the body's core position is used.
            if (at)
            {
                Play(role, at.corePosition, volume, pitchJitter, minGap);
            }
        }

        /// <summary>
        /// Always plays the role's first clip at equal volume on both sides, with no distance
        /// falloff, pitch change, gap check or update of the last pick.
        /// </summary>
        public static void Play2D(string role, float volume = 1f)
        {
            if (!roles.TryGetValue(role, out var clips) || clips.Length == 0)
            {
                return;
            }
            NativeMixer.Play(clips[0], volume * SfxVolume, volume * SfxVolume, 1f, false);
        }

        private static void OnClientDamage(DamageDealtMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            var victim = msg.victim ? msg.victim.GetComponent<CharacterBody>() : null;
            var attacker = msg.attacker ? msg.attacker.GetComponent<CharacterBody>() : null;
            // A hurt sound plays for the body unless it damaged itself, with a 0.25 s gap so rapid
            // hits do not stack.
            if (IsPepsiman(victim) && victim != attacker)
            {
                Play("hurt", victim, 1f, 0.05f, 0.25f);
            }
            if (!IsPepsiman(attacker) || attacker == victim)
            {
                return;
            }
            string role = null;
            // The hit sound comes from the first state machine whose current state is a punch, an
            // uppercut or a slide; if none matches, nothing plays.
            attacker.GetComponents(machines);
            foreach (var machine in machines)
            {
                if (machine.state is States.Punch punch)
                {
                    role = punch.IsKick ? "kick_hit" : "punch_hit";
                    break;
                }
                if (machine.state is States.Uppercut)
                {
                    role = "uppercut_hit";
                    break;
                }
                if (machine.state is States.Slide)
                {
                    role = "punch_hit"; // shoulder charge lands with a thud
                    break;
                }
            }
            if (role != null)
            {
                // The hit sound is placed at the damage position rather than at the attacker.
                Play(role, msg.position, 1f, 0.06f, 0.05f);
            }
        }

        /// <summary>
        /// Attaches the per-body sound components and, for a player-controlled Pepsiman,
        /// plays the spawn jingle followed by a voice line.
        /// </summary>
        private static void OnBodyStart(CharacterBody body)
        {
            if (!IsPepsiman(body))
            {
                return;
            }
            // Each component is added only if missing, so a repeated body start does not duplicate
            // them.
            if (!body.GetComponent<Components.FizzMusic>())
            {
                body.gameObject.AddComponent<Components.FizzMusic>();
            }
            if (!body.GetComponent<Components.ArmorGlow>())
            {
                body.gameObject.AddComponent<Components.ArmorGlow>();
            }
            if (!body.GetComponent<Components.PepsimanSfxDriver>())
            {
                body.gameObject.AddComponent<Components.PepsimanSfxDriver>();
            }
            if (body.isPlayerControlled)
            {
                Play("jingle", body, 1f, 0f);
                // The voice line is scheduled by method name for the jingle's length plus 0.2 s.
                // ClipLength reads the index Play just stored, so a 2.5 s jingle gives 2.7 s, and
                // with no jingle role the delay is 0.2 s.
                body.GetComponent<Components.FizzMusic>()?.Invoke("SpawnVoice", ClipLength("jingle") + 0.2f);
            }
        }

        private static void OnBuffGained(CharacterBody body, BuffDef buff)
        {
            if (buff == Buffs.fizz && IsPepsiman(body))
            {
                // The 0.5 s gap keeps quick repeated gains from layering the sound.
                Play("fizz_gain", body, 0.8f, 0.05f, 0.5f);
            }
        }

        /// <summary>
        /// Minimal reader for our own manifest.json: roles with game/fallback arrays.
        /// Keeps the mod free of a JSON dependency.
        /// </summary>
        private static Dictionary<string, string[]> ParseManifest(string json)
        {
            var result = new Dictionary<string, string[]>();
            // Only the first occurrence of the quoted roles key is used; without it the result is
            // empty and Init loads no roles.
            var rolesStart = json.IndexOf("\"roles\"", StringComparison.Ordinal);
            if (rolesStart < 0)
            {
                return result;
            }
            // Starts just after the brace that opens the roles object.
            var pos = json.IndexOf('{', rolesStart) + 1;
            while (true)
            {
                var keyStart = json.IndexOf('"', pos);
                if (keyStart < 0)
                {
                    break;
                }
                var keyEnd = json.IndexOf('"', keyStart + 1);
                var role = json.Substring(keyStart + 1, keyEnd - keyStart - 1);
                var objStart = json.IndexOf('{', keyEnd);
                // find matching close brace
                var objEnd = objStart;
                var depth = 0;
                // Counts braces to find the close of this role's object; braces are counted
                // whether or not they sit inside quotes.
                for (var i = objStart; i < json.Length; i++)
                {
                    if (json[i] == '{')
                    {
                        depth++;
                    }
                    else if (json[i] == '}' && --depth == 0)
                    {
                        objEnd = i;
                        break;
                    }
                }
                var body = json.Substring(objStart, objEnd - objStart + 1);
                var files = new List<string>();
                // The game list is used when it yields any names, and fallback only when game is
                // absent or empty.
                files.AddRange(ReadArray(body, "game"));
                if (files.Count == 0)
                {
                    files.AddRange(ReadArray(body, "fallback"));
                }
                result[role] = files.ToArray();
                pos = objEnd + 1;
                // stop at the end of the roles object
                var nextKey = json.IndexOf('"', pos);
                var closeRoles = json.IndexOf('}', pos);
                if (nextKey < 0 || (closeRoles >= 0 && closeRoles < nextKey))
                {
                    break;
                }
            }
            return result;
        }

        private static List<string> ReadArray(string body, string key)
        {
            var result = new List<string>();
            // Takes the text between the first '[' after the key and the next ']', then collects
            // every quoted string in it, so ["a.wav", "b.ogg"] yields a.wav and b.ogg. A missing
            // key yields an empty list.
            var at = body.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0)
            {
                return result;
            }
            var open = body.IndexOf('[', at);
            var close = body.IndexOf(']', open);
            var inner = body.Substring(open + 1, close - open - 1);
            var pos = 0;
            while (true)
            {
                var start = inner.IndexOf('"', pos);
                if (start < 0)
                {
                    break;
                }
                var end = inner.IndexOf('"', start + 1);
                result.Add(inner.Substring(start + 1, end - start - 1));
                pos = end + 1;
            }
            return result;
        }
    }
}
