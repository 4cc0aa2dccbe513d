/*
 * Runs a scripted end-to-end check of the survivor inside a live game, but only when a file named
 * autotest.flag sits beside the plugin DLL. Begin attaches this component to the plugin's
 * GameObject and starts one coroutine, Routine, which starts a classic run, picks the survivor,
 * waits for its body, and then fires each of the four skills against beetles whose AI is switched
 * off. Measurements go to the plugin log as "[AutoTest]" info lines, checks that do not pass
 * become "FAIL" error lines, and Shot writes screenshots into a "shots" folder. SpawnBeetles and
 * RefreshBeetles fill and reposition one beetle list owned by Routine, and every skill check
 * reuses it. The routine ends with Quit, either after "DONE" or at the first failure it cannot
 * continue past.
 */
using BepInEx;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using EntityStates.Captain.Weapon;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules {
    // Self-checking harness. Inert unless a file called autotest.flag sits
    // next to the plugin DLL.
    public class AutoTest : MonoBehaviour {
        /// <summary>
        /// Set by the first Shot call, which also creates the folder, and reused by every later
        /// screenshot.
        /// </summary>
        static string shotDir;

        /// <summary>
        /// Needs PepsimanPlugin.instance to be set already, because it reads the plugin's
        /// Info.Location and gameObject.
        /// </summary>
        public static void Begin() {
            var flag = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "autotest.flag");
            if (!File.Exists(flag)) return;

            // The coroutine belongs to the new component, so it stops if that component or the
            // plugin GameObject is destroyed.
            PepsimanPlugin.instance.gameObject.AddComponent<AutoTest>().StartCoroutine(Routine());
        }

        static void Log(string s) { PepsimanPlugin.Log.LogInfo("[AutoTest] " + s); }
        /// <summary>
        /// Fail only logs and never stops the routine; where later steps cannot run without the
        /// missing thing, callers follow it with Quit and yield break.
        /// </summary>
        static void Fail(string s) { PepsimanPlugin.Log.LogError("[AutoTest] FAIL " + s); }

        /// <summary>
        /// Each step depends on state the previous one left behind: god mode on, beetles placed,
        /// Fizz filled, health lowered. Reordering steps changes what gets measured.
        /// </summary>
        static IEnumerator Routine() {
            // Let logos and the menu finish first.
            yield return new WaitForSeconds(5f);

            PepsimanPlugin.AutoRun = false;       // we start it ourselves here
            PepsimanPlugin.FreezeOnAttack = false;
            Log("starting run as Pepsiman");
            // The quoted commands run after the scene transition, selecting the ClassicRun game
            // mode and hosting a session.
            Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");

            // The run starts on the title screen where pregame_start_run does
            // nothing, so wait for a local user to exist on the new scene first.
            float waited = 0f;
            // Leaves once the pregame controller exists and a local user has joined, or after 40
            // seconds of frames; both are rechecked afterwards, as index 0 below needs the user.
            while ((!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) && waited < 40f) {
                // Time.deltaTime is summed once per frame, so the 40 second cap is measured in
                // scaled game time.
                waited += Time.deltaTime;
                yield return null;
            }
            if (!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) { Fail("pregame or local user never appeared"); Quit(); yield break; }
            yield return new WaitForSeconds(2f);

            // Pick the survivor through the local user.
            BodyIndex surv = BodyCatalog.FindBodyIndex("PepsimanBody");
            // The preference is sent through the first local user, which is why the loop above
            // waited for one; the name check after spawning catches a wrong body.
            NetworkUser.readOnlyLocalPlayersList[0].CmdSetBodyPreference(surv);
            yield return new WaitForSeconds(4f);
            yield return Shot("1_lobby");

            // This only works now because the pregame controller and a local user were waited for
            // above.
            Console.instance.SubmitCmd(null, "pregame_start_run");

            // The body only arrives after the character select runs through an
            // exit animation and a few seconds of pod descent, so hold here past
            // that instead of racing it.
            CharacterBody body = null;
            // Keeps the pod screenshots to one pair, although the loop continues on later frames.
            bool shotPod = false;
            waited = 0f;
            // Only the break below or 120 s ends the loop. Body may already be set when time runs
            // out, so the check afterwards tests only that a body exists.
            while (waited < 120f) {
                waited += Time.deltaTime;
                // Only instances[0] is read, so the first player master is taken to be the local
                // player.
                if (PlayerCharacterMasterController.instances.Count > 0) {
                    var master = PlayerCharacterMasterController.instances[0].master;
                    if (master) body = master.GetBody();
                }
                // Catch the pod while it is still descending, then again
                // once it has landed.
                if (body && !shotPod) {
                    shotPod = true;
                    // These waits pass inside one iteration, which adds a single frame's deltaTime
                    // to waited. The five-plus seconds of pod screenshots therefore do not count
                    // against the 120 s limit.
                    yield return new WaitForSeconds(2.5f);
                    yield return Shot("0_pod");
                    yield return new WaitForSeconds(2.5f);
                    yield return Shot("0_pod_later");
                }
                // Grounded and past the level start.
                if (body && body.inputBank && body.characterMotor && body.characterMotor.isGrounded && Run.instance && Run.instance.fixedTime > 3f) break;
                yield return null;
            }
            if (!body) { Fail("player body never spawned"); Quit(); yield break; }

            Log("player body spawned: " + body.name + " hp=" + body.maxHealth + " speed=" + body.moveSpeed + " armor=" + body.armor);
            // StartsWith rather than equality, because an instantiated Unity object carries a
            // "(Clone)" suffix on its name.
            if (!body.name.StartsWith("PepsimanBody")) Fail("spawned wrong body: " + body.name);

            // Get out of the drop pod, then step aside.
            if (body.currentVehicle) {
                body.currentVehicle.EjectPassenger(body.gameObject);
                // The 2 s pause lets the exit finish before the teleport below moves the body.
                yield return new WaitForSeconds(2f);
            }
            Log("in vehicle after eject: " + ((bool)body.currentVehicle));
            Vector3 fwdFlat = new Vector3(body.inputBank.aimDirection.x, 0f, body.inputBank.aimDirection.z);
            // Cross(up, forward) gives the horizontal right-hand side. Facing +z, this is (1,0,0),
            // so the body moves 14 m along +x. If the aim is straight up or down, fwdFlat is zero,
            // normalizes to zero, and the body does not move.
            Vector3 side = Vector3.Cross(Vector3.up, fwdFlat.normalized);
            TeleportHelper.TeleportBody(body, body.footPosition + side * 14f);
            yield return new WaitForSeconds(1.5f);

            // God mode stays on through all the skill checks and is switched off only for the
            // final Fizz damage check.
            body.healthComponent.godMode = true;
            yield return new WaitForSeconds(2f);
            yield return Shot("2_ingame");

            // Show the second skin, then go back to the default one.
            {
                // Skin index 1 is shown as the second skin, and index 0 is put back afterwards so
                // later screenshots use the default.
                var model = body.modelLocator ? body.modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
                Log("skins on the body model: " + (model ? model.skins.Length.ToString() : "no controller"));
                if (model && model.skins.Length > 1) {
                    model.ApplySkin(1);
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("2b_original_skin");
                    model.ApplySkin(0);
                    yield return new WaitForSeconds(0.4f);
                } else {
                    Fail("the original skin is not registered");
                }
                model = null;
            }

            // Taken after the sidestep, and used for every beetle placement and for the special's
            // aim.
            Vector3 forward = new Vector3(body.inputBank.aimDirection.x, 0f, body.inputBank.aimDirection.z).normalized;

            // Three beetles straight ahead.
            var beetles = new List<CharacterBody>();
            // Yielding the nested IEnumerator runs SpawnBeetles to its end before Routine
            // continues, so the list is filled by the next line.
            yield return SpawnBeetles(body, forward, beetles);
            Log("spawned " + beetles.Count + " beetles");
            if (beetles.Count == 0) { Fail("no enemies spawned"); Quit(); yield break; }

            // ---- PRIMARY: must hit and must grant Fizz ----
            var fizz = body.GetComponent<Components.FizzTracker>();
            var skills = body.skillLocator;

            Log("PRIMARY: fizz before=" + fizz.Stacks + " barrier=" + body.healthComponent.barrier);
            Vector3 startPos = body.footPosition;
            // ExecuteIfReady returns false when the skill cannot fire, so each of the three swings
            // 0.9 s apart logs whether it actually ran.
            for (int swing = 0; swing < 3; swing++) {
                bool e = skills.primary.ExecuteIfReady();
                Log("primary swing " + swing + " executed=" + e);
                yield return new WaitForSeconds(0.9f);
            }
            Log("PRIMARY result: fizz=" + fizz.Stacks + " barrier=" + body.healthComponent.barrier.ToString("F1")
                + " moved=" + Vector3.Distance(startPos, body.footPosition).ToString("F2")
                + " enemyHp=" + HpSummary(beetles) + " speedNow=" + body.moveSpeed.ToString("F2")
                + " armor=" + body.armor.ToString("F1"));
            if (fizz.Stacks <= 0) Fail("primary built no Fizz (nothing hit?)");

            // Bring the beetles back in front of the player.
            yield return RefreshBeetles(body, forward, beetles);

            // ---- SECONDARY: upward motion and enemy knock-up ----
            float startY = body.transform.position.y;
            float maxY = startY;
            // Starts at -999 so that an enemyMaxRise of -999.00 in the log means no live beetle
            // was ever sampled.
            float maxUp = -999f;
            bool started = skills.secondary.ExecuteIfReady();
            Log("UPPERCUT executed=" + started + " stock=" + skills.secondary.stock);
            bool shot = false;
            float maxVel = 0f;
            float t = 0f;
            // t grows by a nominal 0.03 per pass, giving about 54 samples. The screenshot pass
            // takes far longer in real time but adds only 0.03, so the real window is longer than
            // 1.6 s.
            while (t < 1.6f) {
                maxY = Mathf.Max(maxY, body.transform.position.y);
                maxVel = Mathf.Max(maxVel, body.characterMotor.velocity.y);
                foreach (var b in beetles) {
                    if (b && b.healthComponent.alive) maxUp = Mathf.Max(maxUp, b.footPosition.y - startY);
                }
                if (!shot && t >= 0.4f) {
                    shot = true;
                    yield return Shot("3_uppercut");
                } else {
                    yield return new WaitForSeconds(0.03f);
                }
                t += 0.03f;
            }
            Log("UPPERCUT max upward velocity " + maxVel.ToString("F1"));
            Log("UPPERCUT result: playerRise=" + (maxY - startY).ToString("F2")
                + " enemyMaxRise=" + maxUp.ToString("F2") + " fizz=" + fizz.Stacks);
            // Only the player's rise of at least 1.5 m is enforced; the upward velocity and the
            // beetle rise are just logged.
            if (maxY - startY < 1.5f) Fail("uppercut did not launch the player (rise " + (maxY - startY).ToString("F2") + ")");

            yield return new WaitForSeconds(1f);

            // ---- UTILITY: the slide must carry the player forward ----
            Vector3 slideStart = body.footPosition;
            bool slid = skills.utility.ExecuteIfReady();
            yield return new WaitForSeconds(0.9f);
            Log("SLIDE executed=" + slid + " distance=" + Vector3.Distance(slideStart, body.footPosition).ToString("F2")
                + " enemyHp=" + HpSummary(beetles) + " fizz=" + fizz.Stacks);
            // Distance is taken 0.9 s after the slide starts, and anything under 3 m fails.
            if (Vector3.Distance(slideStart, body.footPosition) < 3f) Fail("slide barely moved");

            yield return RefreshBeetles(body, forward, beetles);

            // ---- SPECIAL: machine opens, consumes Fizz, falls, smashes ----
            fizz.Add(StaticValues.maxFizz);
            yield return new WaitForSeconds(0.2f);
            int fizzBefore = fizz.Stacks;
            // Health is set to 40% of max and barrier to 0 so the health and barrier cans have
            // something to restore. The Network-prefixed setters write the networked values.
            body.healthComponent.Networkhealth = body.maxHealth * 0.4f;
            body.healthComponent.Networkbarrier = 0f;
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            // With a unit forward, 0.6² + 0.8² = 1, so this is already unit length and points
            // about 53° below horizontal.
            body.inputBank.aimDirection = (forward * 0.6f + Vector3.down * 0.8f).normalized;
            yield return new WaitForSeconds(0.2f);

            bool opened = skills.special.ExecuteIfReady();
            yield return new WaitForSeconds(0.4f);
            // The weapon state machine is looked up by its custom name "Weapon" so its current
            // state type can be checked.
            bool inAim = weapon && weapon.state is States.PepsiMachineAim;
            Log("MACHINE AIM opened=" + opened + " inAimState=" + inAim + " stock=" + skills.special.stock + " fizz=" + fizz.Stacks);
            if (!inAim) Fail("special did not enter the aim state");
            // Static flags on PepsiMachineAim; testCancel is set between the first and second
            // activation, and testConfirm is set later, after the wisp is placed.
            States.PepsiMachineAim.testCancel = true;
            yield return new WaitForSeconds(0.4f);

            bool executed = skills.special.ExecuteIfReady();
            yield return new WaitForSeconds(0.5f);
            // The same aim ray is used to predict the landing point. When placement fails, the
            // fallback is 8 m ahead of the feet.
            var placement = SetupSupplyDrop.GetPlacementInfo(new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection), body.gameObject);
            Vector3 landing = placement.ok ? placement.position : body.footPosition + forward * 8f;
            Log("MACHINE placement ok=" + placement.ok + " at distance " + Vector3.Distance(landing, body.footPosition).ToString("F1"));

            // A healthy flying enemy overhead to prove the fall hits; 16 m up, it is out of the
            // landing blast's 11 m reach, so only the fall itself can hurt it.
            CharacterBody wisp = null;
            var card = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscLesserWisp");
            bool cardFound = card;
            if (card) {
                GameObject wispMaster = null;
                // Placed 16 m straight above the predicted landing point.
                var req = new DirectorSpawnRequest(card,
                    new DirectorPlacementRule {
                        placementMode = DirectorPlacementRule.PlacementMode.Direct,
                        position = landing + Vector3.up * 16f
                    }, RoR2Application.rng);
                req.teamIndexOverride = TeamIndex.Monster;
                // The callback fills wispMaster when the server spawns the wisp; the returned
                // object is only a fallback.
                req.onSpawnedServer = r => { wispMaster = r.spawnedInstance; };
                var obj = DirectorCore.instance.TrySpawnObject(req);
                // The instance is normally assigned inside the callback above,
                // but fall back on whatever the director handed back.
                if (!wispMaster) wispMaster = obj;

                // Wait for the wisp body, then switch its AI off so it stays put.
                for (float t2 = 0f; t2 < 2f && !wisp; t2 += 0.1f) {
                    yield return new WaitForSeconds(0.1f);
                    var m = wispMaster ? wispMaster.GetComponent<CharacterMaster>() : null;
                    wisp = m ? m.GetBody() : null;
                }
                {
                    // The AI is switched off whenever a master exists, even if no body showed up
                    // within 2 s.
                    var m = wispMaster ? wispMaster.GetComponent<CharacterMaster>() : null;
                    if (m) {
                        var ai = m.GetComponent<RoR2.CharacterAI.BaseAI>();
                        if (ai) ai.enabled = false;
                    }
                    wispMaster = null;
                }
            }
            if (wisp) Log("wisp hovering " + (wisp.transform.position.y - landing.y).ToString("F1") + " m above the landing point, hp " + wisp.healthComponent.health.ToString("F0"));

            // Let the aim state confirm, then wait for the drop to appear.
            States.PepsiMachineAim.testConfirm = true;
            Components.PepsiMachineDrop machine = null;
            // Polls up to 30 times at 0.05 s; FindObjectOfType returns the first active drop it
            // finds.
            for (float t2 = 0f; t2 < 1.5f && !machine; t2 += 0.05f) {
                machine = Object.FindObjectOfType<Components.PepsiMachineDrop>();
                yield return new WaitForSeconds(0.05f);
            }
            // Read after the confirm but before the fall lands, so any later loss comes from the
            // drop. It is 0 when there is no wisp.
            float hpBefore = wisp ? wisp.healthComponent.health : 0f;
            yield return new WaitForSeconds(0.3f);
            yield return Shot("5_machine_falling");
            yield return new WaitForSeconds(2f);
            yield return Shot("4_machine");

            if (!machine) Fail("no PepsiMachineDrop appeared");
            else if (!wisp) Log("wisp could not be spawned (card " + (cardFound ? "found" : "missing") + "); flying-hit check skipped");
            else {
                // Counts as hurt if the wisp is gone, dead, or lost more than 1 HP: 50 to 49.5
                // fails, 50 to 48 passes.
                bool hurt = !wisp || !wisp.healthComponent || !wisp.healthComponent.alive || wisp.healthComponent.health < hpBefore - 1f;
                Log("MACHINE path hit on flying wisp: start=" + hpBefore.ToString("F0")
                    + " now=" + (wisp && wisp.healthComponent ? wisp.healthComponent.health.ToString("F0") : "gone")
                    + " hurt=" + hurt);
                if (!hurt) Fail("flying enemy was not damaged by the falling machine");
            }

            // The machine should have taken the Fizz and left cans behind.
            var pickups = Object.FindObjectsOfType<Components.PepsiPickup>();
            int healthCans = 0, barrierCans = 0;
            foreach (var c in pickups) { if (c.barrier) barrierCans++; else healthCans++; }
            Log("MACHINE executed=" + executed + " fizzBefore=" + fizzBefore + " fizzAfter=" + fizz.Stacks
                + " healthCans=" + healthCans + " barrierCans=" + barrierCans
                + " enemyHp=" + HpSummary(beetles));
            // Fizz must be exactly 0, not merely lower.
            if (fizz.Stacks != 0) Fail("machine did not consume Fizz");
            if (healthCans == 0) Fail("machine dropped no healing cans");

            // Walk into them so the pickup path is what heals.
            float hpA = body.healthComponent.health;
            float barA = body.healthComponent.barrier;
            float walkStart = Time.time;
            // Each can gets 0.6 s; cans already destroyed compare false and are skipped.
            foreach (var c in pickups) {
                if (!c) continue;
                TeleportHelper.TeleportBody(body, c.transform.position);
                yield return new WaitForSeconds(0.6f);
            }
            Log("CANS collected: health " + hpA.ToString("F0") + " -> " + body.healthComponent.health.ToString("F0")
                + ", barrier " + barA.ToString("F0") + " -> " + body.healthComponent.barrier.ToString("F0")
                + ", cansLeft=" + Object.FindObjectsOfType<Components.PepsiPickup>().Length);
            // Health must rise strictly above the 40% value set earlier plus what regen gave during
            // the walk.
            if (body.healthComponent.health <= hpA + body.regen * (Time.time - walkStart)) Fail("health can did not heal");

            // Bank some Fizz; it must hold while idle.
            fizz.Add(6f);
            // Read after the Add, so the value includes the 6 just banked.
            int before = fizz.Stacks;
            yield return new WaitForSeconds(5f);
            Log("FIZZ idle 5s: " + before + " -> " + fizz.Stacks);
            // Only a decrease fails; a steady or rising count passes.
            if (fizz.Stacks < before) Fail("fizz faded without any damage");

            // Take a hit and make sure it drops off.
            body.healthComponent.godMode = false;
            // Deals 5 generic damage at the body's core with no attacker, now that god mode is
            // off.
            body.healthComponent.TakeDamage(new DamageInfo { damage = 5f, attacker = null, position = body.corePosition, damageType = DamageType.Generic });
            yield return new WaitForSeconds(0.5f);
            Log("FIZZ after being hit: " + before + " -> " + fizz.Stacks);
            // Fizz must end strictly below its value before the hit.
            if (fizz.Stacks >= before) Fail("fizz did not drop when damaged");

            Log("DONE");

            Quit();
        }

        /// <summary>
        /// Waiting for the end of the frame captures the fully rendered frame. Reusing a name
        /// overwrites the earlier file, and the 0.5 s after the capture delays the next step.
        /// </summary>
        static IEnumerator Shot(string name) {
            if (shotDir == null) {
                shotDir = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "shots");
                Directory.CreateDirectory(shotDir);
            }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, name + ".png"));
            yield return new WaitForSeconds(0.5f);
            Log("screenshot " + name);
        }

        /// <summary>
        /// Shows each beetle's rounded health, "dead", or "gone" for a destroyed one, joined by
        /// slashes, e.g. "120/dead/gone".
        /// </summary>
        static string HpSummary(List<CharacterBody> list) {
            var parts = new List<string>();
            foreach (var b in list) {
                parts.Add(b && b.healthComponent ? (b.healthComponent.alive ? b.healthComponent.health.ToString("F0") : "dead") : "gone");
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Respawns a full set if none are alive; otherwise it moves only the living beetles back
        /// in front of the player.
        /// </summary>
        static IEnumerator RefreshBeetles(CharacterBody body, Vector3 flat, List<CharacterBody> beetles) {
            bool anyAlive = false;
            foreach (var b in beetles) if (b && b.healthComponent && b.healthComponent.alive) anyAlive = true;
            if (!anyAlive) {
                // They all died; spawn a fresh set.
                beetles.Clear();
                yield return SpawnBeetles(body, flat, beetles);
                yield break;
            }
            int i = 0;
            foreach (var b in beetles) {
                if (!b || !b.healthComponent.alive) continue;
                // i grows only for live beetles, so two survivors take the -1.5 m and 0 m slots, 4
                // m ahead of the player's feet.
                TeleportHelper.TeleportBody(b, body.footPosition + flat * 4f + Vector3.Cross(Vector3.up, flat) * (i++ - 1) * 1.5f);
            }
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Appends to the caller's list and never clears it. Three beetles go 4 m ahead, at -1.5, 0
        /// and +1.5 m sideways.
        /// </summary>
        static IEnumerator SpawnBeetles(CharacterBody body, Vector3 flat, List<CharacterBody> beetles) {
            var card = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscBeetle");
            if (!card) { Fail("cscBeetle not found"); yield break; }

            var spawned = new List<GameObject>();
            for (int i = 0; i < 3; i++) {
                Vector3 pos = body.footPosition + flat * 4f + Vector3.Cross(Vector3.up, flat) * (i - 1) * 1.5f;
                var req = new DirectorSpawnRequest(card,
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = pos },
                    RoR2Application.rng);
                req.teamIndexOverride = TeamIndex.Monster;
                // Only instances spawned on the server are recorded, and their bodies are looked
                // up after the wait below.
                req.onSpawnedServer = r => { if (r.spawnedInstance) spawned.Add(r.spawnedInstance); };
                DirectorCore.instance.TrySpawnObject(req);
            }
            yield return new WaitForSeconds(1f);
            foreach (var go in spawned) {
                var master = go.GetComponent<CharacterMaster>();
                var b = master ? master.GetBody() : null;
                // Masters with no body after 1 s are dropped, so the list can end up with fewer
                // than three beetles.
                if (!b) continue;
                // Switch the AI off so they stay where they were placed.
                var ai = master.GetComponent<RoR2.CharacterAI.BaseAI>();
                if (ai) ai.enabled = false;
                beetles.Add(b);
            }
        }

        static void Quit() {
            PepsimanPlugin.Log.LogInfo("[AutoTest] quitting");
            Application.Quit();
        }
    }
}
