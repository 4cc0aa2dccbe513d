/*
 * Each command is a private static method whose ConCommandAttribute lets CommandRegistry pick it
 * up. pepsiman_parrytest spawns a monster projectile in front of the host, waits two physics steps
 * in a coroutine run by the plugin, then runs Parry.Diagnose and Parry.Sweep on a sphere ahead and
 * logs the result. The other commands pass a single value to Unlocks, Melee, Scepter or the fizz
 * buff.
 */
using PepsimanMod.Components;
using RoR2;
using RoR2.Projectile;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    // Debug console commands; all but pepsiman_debug need Unlocks.DevMode,
    // and the server-side ones only work for the host's own player.
    public static class DevCommands
    {
        // --- plumbing ---

        private static bool HostOnly(ConCommandArgs args)
        {
            return (NetworkServer.active && args.sender && args.sender.isLocalPlayer);
        }

        [ConCommand(commandName = "pepsiman_unlock_all", flags = ConVarFlags.None, helpText = "Grant every Pepsiman skill, passive, perk and skin to the local profile.")]
        private static void UnlockAll(ConCommandArgs args)
        {
            if (!Unlocks.DevMode)
            {
                Debug.Log("[Pepsiman] enable Dev/DevMode in the config first");
                return;
            }
            // The count comes from Unlocks.GrantAllToLocalUsers and is only logged.
            int granted = Unlocks.GrantAllToLocalUsers();
            Debug.Log("[Pepsiman] granted " + granted + " unlockables");
        }

        [ConCommand(commandName = "pepsiman_debug", flags = ConVarFlags.None, helpText = "pepsiman_debug 1|0: log every strike, parry and carry (flyer / projectile testing).")]
        private static void ToggleDebug(ConCommandArgs args)
        {
            // With no argument, logging turns on. "pepsiman_debug 0" turns it off, and any other
            // number turns it on.
            Melee.Debug = args.Count < 1 || args.GetArgInt(0) != 0;
            Debug.Log("[Pepsiman] debug logging " + (Melee.Debug ? "on" : "off"));
        }

        // --- projectile-parry diagnostics ---

        [ConCommand(commandName = "pepsiman_parrytest", flags = ConVarFlags.ExecuteOnServer, helpText = "Spawn an enemy projectile in front of you and test the parry on it (host only).")]
        private static void ParryTest(ConCommandArgs args)
        {
            if (!Unlocks.DevMode || !HostOnly(args)) return;
            CharacterBody body = args.senderBody;
            if (!body) return;
            Melee.Debug = true;
            // The optional first argument is a resource path that is tried before the built-in
            // list.
            PepsimanPlugin.instance.StartCoroutine(ParryTestRoutine(body, args.Count > 0 ? args.GetArgString(0) : null));
        }

        // candidate prefabs to spawn as a test projectile (override with arg).
        private static readonly string[] testPrefabs = { "Prefabs/Projectiles/LemurianBigFireball", "Prefabs/Projectiles/Fireball", "Prefabs/Projectiles/ImpVoidspikeProjectile", "Prefabs/Projectiles/ImpVoidspikeProjectile", "Prefabs/Projectiles/WispFireball", "Prefabs/Projectiles/GolemClap" };

        private static IEnumerator ParryTestRoutine(CharacterBody body, string path)
        {
            GameObject prefab = null;
            string used = null;
            if (!string.IsNullOrEmpty(path))
            {
                prefab = LegacyResourcesAPI.Load<GameObject>(path);
                used = path;
            }
            // This loop runs only while nothing has loaded. A working path argument skips it;
            // otherwise the first list entry that loads is used.
            for (int i = 0; !prefab && i < testPrefabs.Length; i++)
            {
                used = testPrefabs[i];
                prefab = LegacyResourcesAPI.Load<GameObject>(used);
            }
            if (!prefab)
            {
                Debug.Log("[ParryTest] no projectile prefab found");
                yield break;
            }
            Vector3 forward = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // The aim is flattened to the horizontal. A near-vertical aim leaves almost nothing
            // behind, so the body's forward direction is used instead.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : body.transform.forward;
            // The projectile sits 1.5 m ahead and faces back at the body, so the 3.3 m sphere
            // around the point 1.9 m ahead contains it.
            Vector3 center = body.corePosition + forward * 1.9f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, body.corePosition + forward * 1.5f, Quaternion.LookRotation(-forward));
            ProjectileController pc = go.GetComponent<ProjectileController>();
            // Setting the team to Monster makes it an enemy projectile for the parry to act on.
            if (pc && pc.teamFilter) pc.teamFilter.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(go);
            Debug.Log("[ParryTest] spawned " + used + " (" + go.name + ") team " + (pc && pc.teamFilter ? pc.teamFilter.teamIndex.ToString() : "?"));
            // Two fixed updates let the spawned projectile run physics steps before it is
            // inspected.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            Parry.Diagnose(body, center, 3.3f);
            // The cap is copied into a local, so Sweep, which takes it by ref, can change that
            // copy without touching the plugin's value.
            float fizzCap = PepsimanPlugin.ParryFizzCap;
            int got = Parry.Sweep(body, center, 3.3f, ref fizzCap);
            Debug.Log("[ParryTest] Sweep parried " + got + ", projectile still exists: " + (go ? "yes" : "no"));
            // A projectile that survived the sweep is destroyed so the test leaves nothing behind.
            if (go) NetworkServer.Destroy(go);
        }

        // --- scepter ---

        [ConCommand(commandName = "pepsiman_scepter", flags = ConVarFlags.ExecuteOnServer, helpText = "Toggle the Ancient Scepter upgrade of your current Pepsiman special (works without the scepter mod).")]
        private static void ToggleScepter(ConCommandArgs args)
        {
            if (!Unlocks.DevMode || !HostOnly(args)) return;
            bool on = Scepter.ToggleForced(args.senderBody);
            Debug.Log("[Pepsiman] scepter upgrade " + (on ? "ON" : "OFF"));
        }

        [ConCommand(commandName = "pepsiman_fizz", flags = ConVarFlags.ExecuteOnServer, helpText = "pepsiman_fizz <0-15>: set your Fizz (host only).")]
        private static void SetFizz(ConCommandArgs args)
        {
            if (!Unlocks.DevMode || !HostOnly(args) || args.Count < 1) return;
            CharacterBody body = args.senderBody;
            // Only bodies carrying a FizzTracker can have their fizz set.
            if (!body || !body.TryGetComponent(out FizzTracker _)) return;
            // Out-of-range input is clamped. With maxFizz at 15, "pepsiman_fizz 40" sets 15 and
            // "-3" sets 0.
            int wanted = Mathf.Clamp(args.GetArgInt(0), 0, StaticValues.maxFizz);
            body.SetBuffCount(Buffs.fizz.buffIndex, wanted);
        }

    }
}
