/*
 * Runs a scripted in-game check when a flag file sits next to the plugin. Begin attaches a
 * component to the plugin object and starts Routine as a coroutine. Routine drives the console,
 * the lobby, a run start, the pod drop and then skill tests on the spawned body. Spawn, Poses and
 * Capture are helper coroutines that Routine yields to, so each one finishes before the next step
 * starts, and Spawn hands back its body through a callback. Capture creates the shared static shot
 * folder on first use. Each path through Routine ends by quitting the application, and a second
 * flag file swaps the skill phase for ScepterTests.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// One-shot in-game verification pass, only under a flag file: starts a real run as Pepsiman,
    /// captures poses, exercises uppercut, slam dunk and punch-parry against real enemies and
    /// projectiles, and writes screenshots of the results.
    /// </summary>
    public class PlayTest : MonoBehaviour
    {
        /// <summary>
        /// Stays null until the first Capture call creates the folder under the plugin directory;
        /// every later capture in the process reuses it.
        /// </summary>
        private static string shotDir;

        /// <summary>
        /// Returns at once when the flag file is absent, so normal play never adds the component or
        /// starts the routine.
        /// </summary>
        public static void Begin()
        {
            string flag = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "playtest.flag");
            if (!System.IO.File.Exists(flag)) return;
            // Routine is static, but StartCoroutine needs a MonoBehaviour instance, and the
            // freshly added component supplies one.
            PepsimanPlugin.instance.gameObject.AddComponent<PlayTest>().StartCoroutine(Routine());
        }

        /// <summary>
        /// Every line gets the same prefix, so the test's output can be picked out of the plugin
        /// log.
        /// </summary>
        private static void Log(string s) => PepsimanPlugin.Log.LogInfo("[PlayTest] " + s);

        private static IEnumerator Routine()
        {
            yield return new WaitForSeconds(5f);
            // Both plugin toggles start off so movement and attacks follow only this script;
            // AutoRun is switched on later just for the run poses.
            PepsimanPlugin.AutoRun = false;
            PepsimanPlugin.FreezeOnAttack = false;

            // Start a real run so the lobby shows.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            float transitionWaitedSeconds = 0f;
            // Bounded at 40 seconds of accumulated frame time; on timeout the routine carries on
            // with whatever state the lobby reached, unless no local player joined.
            while ((!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) && transitionWaitedSeconds < 40f)
            {
                // Frame time is added each frame, so at 60 fps the 40-second cap is reached after
                // about 2400 frames.
                transitionWaitedSeconds += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(2f);
            // A missing local player is fatal here because every later step indexes the first
            // entry of that list.
            if (NetworkUser.readOnlyLocalPlayersList.Count == 0) { Log("FAIL no local player joined"); Application.Quit(); yield break; }
            // The body is chosen by its catalog name, and the five-second wait that follows gives
            // the lobby display time to appear before the shots.
            NetworkUser.readOnlyLocalPlayersList[0].CmdSetBodyPreference(RoR2.BodyCatalog.FindBodyIndex("PepsimanBody"));
            yield return new WaitForSeconds(5f);
            // A null view means Capture takes a plain screenshot of whatever is on screen.
            yield return Capture(null, "lobby_screen");
            // The lookup uses the clone name, so it finds only an instantiated copy of the display
            // prefab.
            GameObject lobbyDisplay = GameObject.Find("PepsimanDisplay(Clone)");
            if (lobbyDisplay)
            {
                // The look-at point is 1.7 units above the display's origin, and each of the four
                // cameras below sits 3.2 units from it.
                Vector3 feet = lobbyDisplay.transform.position + Vector3.up * 1.7f;
                Vector3 forward = lobbyDisplay.transform.forward;
                Vector3 side = lobbyDisplay.transform.right;
                yield return Capture(new Vector3[] { feet + forward * 3.2f, feet }, "pt_lobby_front2");
                // Normalizing forward+side gives a diagonal at the same 3.2 distance;
                // unnormalized, the camera would stand about 4.5 units away (3.2 × 1.41).
                yield return Capture(new Vector3[] { feet + (forward + side).normalized * 3.2f, feet }, "pt_lobby_tq");
                yield return Capture(new Vector3[] { feet + side * 3.2f, feet }, "pt_lobby_side");
                yield return Capture(new Vector3[] { feet - side * 3.2f, feet }, "pt_lobby_side2");
            }
            else Log("lobby display not found");

            // Select Pepsiman's default skin in the local profile.
            var bodyIndex = RoR2.BodyCatalog.FindBodyIndex("PepsimanBody");
            // The skin is set directly on the first local user's profile, and OnLoadoutChanged is
            // called right after, before the 1.5-second wait and the run start.
            var profile = NetworkUser.readOnlyLocalPlayersList[0].localUser.userProfile;
            profile.loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, 0u);
            profile.OnLoadoutChanged();
            yield return new WaitForSeconds(1.5f);

            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run");
            // Polls once a second for 28 seconds during the drop. Each time the pod exists it
            // takes two shots; for example, i = 7 gives names ending "_07_side" and "_07_front",
            // which keeps them in order when sorted.
            for (int i = 0; i < 28; i++)
            {
                yield return new WaitForSeconds(1f);
                GameObject podNow = GameObject.Find("PepsiMachinePod(Clone)");
                if (podNow)
                {
                    Vector3 podCore = podNow.transform.position + Vector3.up * 1.5f;
                    // The pod core is 1.5 units above the pod's origin; this camera sits 9 units
                    // to its world right and 0.5 up.
                    yield return Capture(new Vector3[] { podCore + Vector3.right * 9f + Vector3.up * 0.5f, podCore }, "pt_pod6_" + i.ToString("00") + "_side");
                    yield return Capture(new Vector3[] { podCore + Vector3.forward * 8f + Vector3.up * 0.8f, podCore }, "pt_pod6_" + i.ToString("00") + "_front");
                }
            }

            CharacterBody body = null;
            float bodyWaitedSeconds = 0f;
            // Waits up to 120 seconds of frame time for the first player master to have a body;
            // GetBody is polled every frame until it returns one.
            while (bodyWaitedSeconds < 120f && !body)
            {
                bodyWaitedSeconds += Time.deltaTime;
                if (PlayerCharacterMasterController.instances.Count > 0) body = PlayerCharacterMasterController.instances[0].master.GetBody();
                yield return null;
            }
            if (!body) { Log("FAIL body never spawned"); Application.Quit(); yield break; }

            float settleWaitedSeconds = 0f;
            while (settleWaitedSeconds < 60f)
            {
                // Grounded counts only after the run clock passes 3 seconds. After 60 seconds
                // without landing, the routine goes on anyway.
                bool grounded = body.characterMotor && body.characterMotor.isGrounded && Run.instance && Run.instance.fixedTime > 3f;
                if (grounded) break;
                settleWaitedSeconds += Time.deltaTime;
                yield return null;
            }
            // Force the player out of the pod so the on-foot phase below runs deterministically.
            if (body.currentVehicle)
            {
                body.currentVehicle.EjectPassenger(body.gameObject);
                Log("POD ejected");
            }

            // Eight passes with 0.6-second waits, so roughly 4.8 seconds plus capture time,
            // photograph the pod from the side, front and back after the eject.
            for (int i = 0; i < 8; i++)
            {
                GameObject pod = GameObject.Find("PepsiMachinePod(Clone)");
                if (pod)
                {
                    Vector3 feet = pod.transform.position + Vector3.up * 1.5f;
                    yield return Capture(new Vector3[] { feet + Vector3.right * 9f + Vector3.up * 0.5f, feet }, "pt_pod6after_" + i + "_side");
                    yield return Capture(new Vector3[] { feet + Vector3.forward * 7f + Vector3.up * 1f, feet }, "pt_pod6after_" + i + "_front");
                    yield return Capture(new Vector3[] { feet - Vector3.forward * 7f + Vector3.up * 1f, feet }, "pt_pod6after_" + i + "_back");
                }
                // The marker is logged only on the first pass.
                if (i == 0) Log("POD eject now");
                yield return new WaitForSeconds(0.6f);
            }
            yield return new WaitForSeconds(1f);
            // With this flag present, the run stops after the pod shots, and none of the skill
            // tests run.
            if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "podonly.flag")))
            {
                Log("pod only: done");
                Application.Quit();
                yield break;
            }

            // ScepterTests replaces the rest of the routine here, and the application quits once
            // it returns.
            if (System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "scepter.flag")))
            {
                yield return ScepterTests(body);
                Log("scepter tests: done");
                Application.Quit();
                yield break;
            }

            // God mode keeps the player alive through the enemies and projectiles spawned below.
            // The melee debug switch is set the same way in ScepterTests.
            body.healthComponent.godMode = true;
            Components.Melee.Debug = true;
            yield return new WaitForSeconds(2f);

            var sl = body.skillLocator;
            Log("POSES");
            yield return new WaitForSeconds(3f);
            yield return Poses(body, "idle");
            // AutoRun is held on for 1.6 seconds before the first run pose. The second run pose is
            // taken 0.4 seconds later, giving another frame of the cycle.
            PepsimanPlugin.AutoRun = true;
            yield return new WaitForSeconds(1.6f);
            yield return Poses(body, "run");
            yield return new WaitForSeconds(0.4f);
            yield return Poses(body, "run2");
            PepsimanPlugin.AutoRun = false;
            yield return new WaitForSeconds(1f);
            // Three primary presses; the third press is captured as "kick" after 0.18 seconds, and
            // the first two as punch0 and punch1 after 0.12 seconds.
            for (int i = 0; i < 3; i++)
            {
                sl.primary.ExecuteIfReady();
                yield return new WaitForSeconds(i == 2 ? 0.18f : 0.12f);
                yield return Poses(body, i == 2 ? "kick" : "punch" + i);
                yield return new WaitForSeconds(0.9f);
            }
            body.characterMotor.Jump(1f, 1f, false);
            yield return new WaitForSeconds(0.35f);
            yield return Poses(body, "jump");
            yield return new WaitForSeconds(1.5f);

            // Flyer matrix: uppercut against each real flyer, logging the body's rise and the
            // flyer's health and height.
            Vector3 flat = Flat(body);
            // Each card name is loaded by Spawn from the character spawn card path. Each flyer
            // appears 5 units ahead along the flat aim and 7 units up.
            string[] flyers = { "cscLesserWisp", "cscVulture", "cscJellyfish" };
            for (int i = 0; i < flyers.Length; i++)
            {
                string card = flyers[i];
                CharacterBody flyer = null;
                yield return Spawn(card, body.footPosition + flat * 5f + Vector3.up * 7f, false, r => flyer = r);
                // A failed spawn skips only that flyer; the rest of the list still runs.
                if (!flyer) { Log("FAIL could not spawn " + card); continue; }
                yield return new WaitForSeconds(0.6f);
                // The ground height is sampled after the settle wait and before the uppercut, so
                // rise and flyer height are measured from it.
                float groundY = body.footPosition.y;
                float flyerHp = flyer.healthComponent.health;
                Log("UPPERCUT vs " + card + ": flyer " + (flyer.footPosition.y - groundY).ToString("F1") + " m above, hp " + flyerHp.ToString("F0"));
                bool uppercutExecuted = body.skillLocator.secondary.ExecuteIfReady();
                float maxY = groundY;
                // Runs about 44 steps of 0.05 seconds. The 0.03 tolerance matches only the step
                // nearest t = 0.5 and absorbs float drift, and t counts steps, not the extra time
                // spent capturing.
                for (float t = 0f; t < 2.2f; t += 0.05f)
                {
                    maxY = Mathf.Max(maxY, body.footPosition.y);
                    if (Mathf.Abs(t - 0.5f) < 0.03f) yield return Poses(body, "uppercut_" + card);
                    yield return new WaitForSeconds(0.05f);
                }
                // The flyer may be destroyed by now; Unity's object truth test sends that case to
                // "dead" and "-".
                Log("UPPERCUT result " + card + ": executed=" + uppercutExecuted + " bodyRise=" + (maxY - groundY).ToString("F1")
                    + " flyerHp " + (flyer && flyer.healthComponent ? flyer.healthComponent.health.ToString("F0") : "dead")
                    + " (was " + flyerHp.ToString("F0") + "), flyerNowY=" + (flyer ? (flyer.footPosition.y - groundY).ToString("F1") : "-"));
                // The surviving flyer is killed so it cannot affect the next card, and 2.5 seconds
                // pass before the next spawn.
                if (flyer) flyer.healthComponent.Suicide(null);
                yield return new WaitForSeconds(2.5f);
            }

            SkillDef slamDef = null;
            // Scans the whole list without breaking, so the last def with that name wins.
            foreach (var d in Skills.skillDefs) if (d && d.skillName == "PEPSIMAN_SLAMDUNK_NAME") slamDef = d;
            if (slamDef)
            {
                // The slam dunk temporarily replaces the primary skill; the loop further down puts
                // the primary back by name.
                sl.primary.SetBaseSkill(slamDef);
                yield return new WaitForSeconds(0.3f);
                CharacterBody flyer = null;
                yield return Spawn("cscLesserWisp", body.footPosition + flat * 4f + Vector3.up * 6f, false, r => flyer = r);
                yield return new WaitForSeconds(0.6f);
                // If the spawn failed, both baselines read 0 and the result line reports "dead".
                float hp0 = flyer ? flyer.healthComponent.health : 0f;
                float y0 = flyer ? flyer.footPosition.y : 0f;
                bool ok = sl.primary.ExecuteIfReady();
                float t2 = 0f;
                // Same stepping as the uppercut loop; the pose is captured near 0.6 seconds into
                // the 2.5-second window.
                while (t2 < 2.5f)
                {
                    if (Mathf.Abs(t2 - 0.6f) < 0.03f) yield return Poses(body, "slamdunk");
                    yield return new WaitForSeconds(0.05f);
                    t2 += 0.05f;
                }
                Log("SLAMDUNK executed=" + ok + " flyer y " + y0.ToString("F1") + " -> " + (flyer ? flyer.footPosition.y.ToString("F1") : "dead")
                    + " hp " + hp0.ToString("F0") + " -> " + (flyer && flyer.healthComponent ? flyer.healthComponent.health.ToString("F0") : "dead"));
                if (flyer) flyer.healthComponent.Suicide(null);
                // If no def carries the primary's name, the slam dunk stays on the primary for the
                // parry tests below.
                foreach (var d in Skills.skillDefs) if (d && d.skillName == "PEPSIMAN_PRIMARY_NAME") sl.primary.SetBaseSkill(d);
                yield return new WaitForSeconds(2f);
            }
            else Log("slam dunk skill def not found");

            Log("running console pepsiman_parrytest");
            // Sent with the first local user as sender. The first call has no argument; the second
            // passes a projectile prefab path.
            RoR2.Console.instance.SubmitCmd(NetworkUser.readOnlyLocalPlayersList[0], "pepsiman_parrytest");
            yield return new WaitForSeconds(1.5f);
            sl.primary.ExecuteIfReady();
            yield return new WaitForSeconds(2f);

            RoR2.Console.instance.SubmitCmd(NetworkUser.readOnlyLocalPlayersList[0], "pepsiman_parrytest Prefabs/Projectiles/Fireball");
            yield return new WaitForSeconds(1.5f);
            sl.primary.ExecuteIfReady();
            yield return new WaitForSeconds(2f);

            // Real projectiles fired toward the player like an enemy would; each swing logs how
            // many of them are alive before and left after.
            CharacterBody owner = null;
            // A beetle 25 units ahead owns the fired projectiles; if it fails to spawn, owner
            // stays null and the projectiles are fired without one.
            yield return Spawn("cscBeetle", body.footPosition + flat * 25f, false, r => owner = r);
            string[] projectiles = {
                "Prefabs/Projectiles/Fireball", "Prefabs/Projectiles/LemurianBigFireball",
                "Prefabs/Projectiles/ImpVoidspikeProjectile", "Prefabs/Projectiles/ImpBoltProjectile",
                "Prefabs/Projectiles/MageFireboltBasic"
            };
            for (int i = 0; i < projectiles.Length; i++)
            {
                string card = projectiles[i];
                GameObject prefab = RoR2.LegacyResourcesAPI.Load<GameObject>(card);
                if (!prefab) { Log("PARRY projectile prefab missing: " + card); continue; }
                // Each prefab is fired twice, with a fresh aim and spawn point each round.
                for (int round = 0; round < 2; round++)
                {
                    Vector3 toward = Flat(body);
                    body.inputBank.aimDirection = toward;
                    // The projectile starts 2.5 units in front of the body's core and faces back
                    // at it. At speed 3 it needs about 0.83 seconds to close the gap, so the count
                    // at 0.15 seconds sees it still in flight.
                    Vector3 spawnAt = body.corePosition + toward * 2.5f;
                    RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                    {
                        projectilePrefab = prefab, position = spawnAt, rotation = Quaternion.LookRotation(-toward),
                        owner = owner ? owner.gameObject : null, damage = 5f, force = 0f, speedOverride = 3f
                    });
                    yield return new WaitForSeconds(0.15f);
                    int alive = 0;
                    string names = "";
                    foreach (var p in FindObjectsOfType<RoR2.Projectile.ProjectileController>())
                    {
                        // Counts by case-insensitive substring of the prefab name, so any instance
                        // whose name contains it is counted, including one from the earlier round
                        // that is still alive.
                        if (p.name.IndexOf(prefab.name, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            alive++; names += p.name + " layer=" + p.gameObject.layer + " team=" + (p.teamFilter ? p.teamFilter.teamIndex.ToString() : "none") + "; ";
                        }
                    }
                    Log("PARRY " + card + " round " + round + ": projectiles alive before swing " + alive + " " + names);
                    body.skillLocator.primary.ExecuteIfReady();
                    yield return new WaitForSeconds(0.5f);
                    // Counted half a second after the swing with the same name match, so fewer
                    // matches than before means projectiles were removed during the swing.
                    int left = 0;
                    foreach (var p in FindObjectsOfType<RoR2.Projectile.ProjectileController>())
                        if (p.name.IndexOf(prefab.name, System.StringComparison.OrdinalIgnoreCase) >= 0) left++;
                    Log("PARRY " + card + " round " + round + ": projectiles left after swing " + left);
                    yield return new WaitForSeconds(0.8f);
                }
            }
            // Kills the beetle that owned the projectiles, if it still exists, before the final
            // log and quit.
            if (owner) owner.healthComponent.Suicide(null);

            Log("DONE");
            Application.Quit();
        }

        // Special skills with and without the scepter: charge fizz, cast, confirm the placement
        // and log fizz, buffs and enemy state.
        private static IEnumerator ScepterTests(CharacterBody body)
        {
            // Same setup as the main path, since this method runs instead of it.
            body.healthComponent.godMode = true;
            Components.Melee.Debug = true;
            var user = NetworkUser.readOnlyLocalPlayersList[0];
            var sl = body.skillLocator;
            Vector3 flat = Flat(body);
            Components.FizzTracker fizz = body.GetComponent<Components.FizzTracker>();
            // Looked up by custom name and possibly null; every state check below guards against
            // that.
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");

            // With the extra flag, only the machine special is tested, first in its base form and
            // then after the scepter command.
            if (System.IO.File.Exists(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "machineonly.flag")))
            {
                // Pepsi Machine: base then scepter. Charge fizz, cast, and confirm the placement
                // once the aim state is up.
                SkillDef machineDef = null;
                // The last def with this name wins; if none matches, machineDef stays null and is
                // still passed to SetBaseSkill.
                foreach (var d in Skills.skillDefs) if (d && d.skillName == "PEPSIMAN_SPECIAL_NAME") machineDef = d;
                sl.special.SetBaseSkill(machineDef);
                for (int round = 0; round < 2; round++)
                {
                    // Only the second round sends the scepter command, followed by 0.6 seconds for
                    // it to take effect.
                    if (round == 1)
                    {
                        RoR2.Console.instance.SubmitCmd(user, "pepsiman_scepter");
                        yield return new WaitForSeconds(0.6f);
                    }
                    Log("MACHINE " + (round == 0 ? "base" : "scepter") + ": skill '" + sl.special.skillDef.skillName + "'");
                    // Fills fizz to its maximum just before each cast, when the component is
                    // present.
                    if (fizz) fizz.Add(StaticValues.maxFizz);
                    // 0.6 and 0.8 already form a unit vector, so this aims about 53° below the
                    // horizontal along the flat forward.
                    body.inputBank.aimDirection = (flat * 0.6f + Vector3.down * 0.8f).normalized;
                    yield return new WaitForSeconds(0.5f);
                    bool executed = sl.special.ExecuteIfReady();
                    Log("MACHINE executed=" + executed);
                    bool confirmed = false;
                    // Forty ticks of 0.1 seconds give 4 seconds. State and fizz are logged on
                    // ticks 0, 5, … 35, which makes eight lines.
                    for (int i = 0; i < 40; i++)
                    {
                        yield return new WaitForSeconds(0.1f);
                        // Confirm once, from the fourth tick on, while the weapon machine is in
                        // the aim state; keep logging the state and fizz meanwhile.
                        bool aiming = (weapon != null) && (weapon.state is States.PepsiMachineAim);
                        if (i % 5 == 0) Log("MACHINE tick " + i + " weapon state " + ((weapon != null && weapon.state != null) ? weapon.state.GetType().Name : "none") + " fizz " + (fizz ? fizz.Stacks.ToString() : "?"));
                        if (aiming && i >= 3 && !confirmed)
                        {
                            // The static flag is read by the aim state; confirmed makes sure it is
                            // set only once per round.
                            States.PepsiMachineAim.testConfirm = true;
                            confirmed = true;
                            Log("MACHINE confirm sent");
                        }
                    }
                    yield return new WaitForSeconds(6f);
                    yield return Poses(body, "machine_" + round);
                }
                // Ends here, so the specials loop below never runs in machine-only mode.
                yield break;
            }

            // Each special with the scepter: four beetles, one cast; log stickiness, fizz and
            // buffs over the following seconds.
            string[] specials = { "PEPSIMAN_SPECIAL_NAME", "PEPSIMAN_BARRICADE_NAME", "PEPSIMAN_RUSH_NAME", "PEPSIMAN_TRUCK_NAME" };
            for (int round = 0; round < specials.Length; round++)
            {
                string special = specials[round];
                SkillDef def = null;
                foreach (var d in Skills.skillDefs) if (d && d.skillName == special) def = d;
                // A missing def is logged, and that special is skipped without spawning enemies.
                if (def == null) { Log("SCEPTER skill def missing: " + special); continue; }
                sl.special.SetBaseSkill(def);
                yield return new WaitForSeconds(0.5f);
                // The scepter command is sent once at the start of each round and again at its
                // end.
                RoR2.Console.instance.SubmitCmd(user, "pepsiman_scepter");
                yield return new WaitForSeconds(0.6f);
                Log("SCEPTER " + special + ": skill now '" + (sl.special.skillDef ? sl.special.skillDef.skillName : "none") + "', stock " + sl.special.stock);

                // Four real beetles spread across the view in front of the player.
                List<CharacterBody> enemies = new List<CharacterBody>();
                for (int i = 0; i < 4; i++)
                {
                    CharacterBody e = null;
                    // Beetles stand 6, 8, 10 and 12 units ahead, with side offsets (i − 1.5) × 2.2
                    // = −3.3, −1.1, 1.1 and 3.3 along the horizontal perpendicular.
                    yield return Spawn("cscBeetle", body.footPosition + flat * (6f + i * 2f) + Vector3.Cross(Vector3.up, flat) * ((i - 1.5f) * 2.2f), false, r => e = r);
                    if (e) enemies.Add(e);
                }
                if (fizz) fizz.Add(StaticValues.maxFizz);
                body.inputBank.aimDirection = (flat * 0.6f + Vector3.down * 0.8f).normalized;
                yield return new WaitForSeconds(0.3f);
                // Holds ExecuteIfReady's result, which the summary line logs as executed.
                bool confirmed = sl.special.ExecuteIfReady();
                for (int i = 0; i < 30; i++)
                {
                    yield return new WaitForSeconds(0.1f);
                    // Unlike the machine-only branch, the confirm flag is set again on every tick
                    // that qualifies.
                    if (weapon != null && (weapon.state is States.PepsiMachineAim) && i >= 3) States.PepsiMachineAim.testConfirm = true;
                    // Samples stickiness at ticks 2, 5 and 9, about 0.3, 0.6 and 1.0 seconds after
                    // the cast.
                    if (i == 2 || i == 5 || i == 9)
                    {
                        int sticky = 0;
                        foreach (var e in enemies) if (e && e.HasBuff(Buffs.stickySoda)) sticky++;
                        Log("SCEPTER " + special + " early sample tick " + i + ": sticky " + sticky + ", weapon state " + ((weapon != null && weapon.state != null) ? weapon.state.GetType().Name : "none"));
                    }
                }
                Log("SCEPTER " + special + ": executed=" + confirmed + ", fizz " + (fizz ? fizz.Stacks.ToString() : "?")
                    + ", buffs on body: overdrive " + body.GetBuffCount(Buffs.overdrive) + ", armored " + body.GetBuffCount(Buffs.armored));

                // Eight one-second samples follow; only living enemies count toward alive and
                // sticky, and a pose is captured after the third second.
                for (int t = 0; t < 8; t++)
                {
                    yield return new WaitForSeconds(1f);
                    int sticky = 0, alive = 0;
                    foreach (var e in enemies) if (e && e.healthComponent && e.healthComponent.alive) { alive++; if (e.HasBuff(Buffs.stickySoda)) sticky++; }
                    Log("SCEPTER " + special + " t+" + (t + 1) + ": enemies alive " + alive + ", sticky " + sticky
                        + ", fizz " + (fizz ? fizz.Stacks.ToString() : "?") + ", overdrive " + body.GetBuffCount(Buffs.overdrive));
                    if (t == 2) yield return Poses(body, "scepter_" + special);
                }
                // Kills every remaining beetle before the next special.
                foreach (var e in enemies) if (e && e.healthComponent) e.healthComponent.Suicide(null);
                RoR2.Console.instance.SubmitCmd(user, "pepsiman_scepter");
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Returns the horizontal part of the aim, normalized.
        /// </summary>
        private static Vector3 Flat(CharacterBody body)
        {
            Vector3 f = body.inputBank.aimDirection;
            f.y = 0f;
            // A horizontal length under 0.1, as when aiming almost straight down, falls back to
            // world forward instead of normalizing a near-zero vector.
            return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        }

        // A real spawn through the game's own card machinery (so it is scene-bound and cleaned
        // up at stage end), on the monster team, with its AI disabled unless asked for.
        private static IEnumerator Spawn(string cardName, Vector3 pos, bool ai, System.Action<CharacterBody> done)
        {
            // A missing card still calls done with null, so callers' null checks cover both load
            // and spawn failure.
            CharacterSpawnCard card = RoR2.LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/" + cardName);
            if (!card) { done(null); yield break; }
            GameObject master = null;
            // Direct placement puts the spawn at the exact position given, and the team is forced
            // to Monster.
            DirectorSpawnRequest req = new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = pos }, RoR2Application.rng);
            req.teamIndexOverride = TeamIndex.Monster;
            // The spawned instance is taken from the server callback, with TrySpawnObject's return
            // value as the fallback.
            req.onSpawnedServer = r => master = r.spawnedInstance;
            GameObject res = DirectorCore.instance.TrySpawnObject(req);
            if (!master) master = res;
            CharacterBody body = null;
            // Polls every 0.1 seconds for up to 2 seconds until the master reports a body.
            for (float w = 0f; w < 2f && !body; w += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
                var cm = master ? master.GetComponent<CharacterMaster>() : null;
                body = cm ? cm.GetBody() : null;
            }
            // Only the master's BaseAI is disabled, so the body stays where it was placed unless
            // ai is true.
            if (body && !ai)
            {
                var baseAi = body.master.GetComponent<BaseAI>();
                if (baseAi) baseAi.enabled = false;
            }
            // Always invoked exactly once, with null when no body appeared in time.
            done(body);
        }

        // From the front and the side, so shots that test facing and tilt actually distinguish
        // themselves.
        private static IEnumerator Poses(CharacterBody body, string name)
        {
            // Falls back to the body transform when there is no model locator.
            Transform t = body.modelLocator ? body.modelLocator.modelTransform : body.transform;
            // The target point is 1.4 units above the feet.
            Vector3 core = body.footPosition + Vector3.up * 1.4f;
            // The camera should face the model's geometric front, not the movement or aim
            // direction, which legitimately drift behind a moving or flying character.
            Vector3 modelForward = t.forward;
            modelForward.y = 0f;
            if (modelForward.sqrMagnitude <= 0.01f) modelForward = Vector3.forward;
            else modelForward.Normalize();
            // Cross(up, forward) gives the model's horizontal right-hand side.
            Vector3 side = Vector3.Cross(Vector3.up, modelForward);
            // Adding 0.6 of side turns the front shot about 31° toward the model's right; it is
            // taken 4.2 units out and 0.2 units up.
            yield return Capture(new Vector3[] { core + (modelForward + side * 0.6f).normalized * 4.2f + Vector3.up * 0.2f, core }, "pt_" + name + "_front");
            yield return Capture(new Vector3[] { core + side * 4.2f, core }, "pt_" + name + "_side");
        }

        // The game camera is cloned and driven deterministically instead of racing the rig.
        // Targets are view {pos, lookAt}; a null view takes a plain screenshot.
        private static IEnumerator Capture(Vector3[] view, string name)
        {
            if (shotDir == null)
            {
                shotDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "shots");
                System.IO.Directory.CreateDirectory(shotDir);
            }
            string path = System.IO.Path.Combine(shotDir, name + ".png");
            if (view == null)
            {
                // Waits for the end of the frame before asking for the screenshot, then pauses 0.4
                // seconds.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(path);
                yield return new WaitForSeconds(0.4f);
                yield break;
            }
            Camera src = null;
            // Prefers the first rig's scene camera and falls back to Camera.main. With neither,
            // the capture ends silently and no file is written.
            foreach (var c in CameraRigController.readOnlyInstancesList) if (c && c.sceneCam) { src = c.sceneCam; break; }
            if (!src) src = Camera.main;
            if (!src) yield break;
            yield return new WaitForEndOfFrame();
            GameObject go = null;
            RenderTexture rt = null;
            Texture2D tex = null;
            bool cleanedUp = false;
            // Runs from both the success and the failure path; the cleanedUp guard stops a second
            // pass from destroying anything twice.
            void Cleanup()
            {
                // Release the GPU resources once, on success or failure.
                if (!cleanedUp)
                {
                    cleanedUp = true;
                    if (tex) Object.Destroy(tex);
                    if (rt) { rt.Release(); Object.Destroy(rt); }
                    if (go) Object.Destroy(go);
                }
            }
            // C# does not allow yield inside a try block that has a catch, so the whole render and
            // write happen here without yielding.
            try
            {
                go = new GameObject("PlayTestCamera");
                Camera c = go.AddComponent<Camera>();
                // The copy takes the source camera's settings, then stays disabled so it draws
                // only on the explicit Render call.
                c.CopyFrom(src);
                c.enabled = false;
                c.transform.position = view[0];
                c.transform.rotation = Quaternion.LookRotation(view[1] - view[0]);
                c.fieldOfView = 40f;
                c.nearClipPlane = 0.1f;
                // Renders to a 1280×960 target with a 24-bit depth buffer, independent of the
                // window size.
                rt = new RenderTexture(1280, 960, 24);
                c.targetTexture = rt;
                c.Render();
                // ReadPixels reads from the active render texture, so it is swapped in for the
                // read and the previous one is restored.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            }
            catch (System.Exception e)
            {
                // On an exception, cleanup runs first and the failure is logged, so later captures
                // still go ahead.
                Cleanup();
                PepsimanPlugin.Log.LogInfo("[PlayTest] capture " + name + " failed: " + e.Message);
                yield break;
            }
            Cleanup();
        }
    }
}
