/*
 * Drives a self-running test of the Pepsiman alternate skills and passives inside a live game, but
 * only when a flag file sits beside the plugin. Begin starts the Routine coroutine, which opens a
 * run, waits for a grounded player body and turns off player input. For each listed skill it swaps
 * the skill into its slot, fires it, samples the outcome for about two seconds, logs the result
 * and checks it against an expectation. RefreshBeetles and SpawnBeetles keep a shared list of
 * Beetle targets placed in a row ahead of the player. Every path through Routine ends in Quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PepsimanMod.Components;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace PepsimanMod.Modules
{
    // Dev check, enabled by dropping alttest.flag in the plugin folder. Starts a run, puts three
    // grounded Beetles in front of the player and executes every alt skill. It prints what damage
    // and Fizz came out, then quits.
    public class AltTest : MonoBehaviour
    {
        /// <summary>
        /// Folder for screenshots. It stays null until the first Shot call builds the path and
        /// creates the folder.
        /// </summary>
        static string shotDir;

        /// <summary>
        /// Does nothing unless alttest.flag exists in the same folder as the plugin assembly.
        /// Otherwise it adds this component to the plugin's game object and runs the coroutine on
        /// it.
        /// </summary>
        public static void Begin()
        {
            string dir = Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location);
            if (!File.Exists(Path.Combine(dir, "alttest.flag"))) return;
            PepsimanPlugin.instance.gameObject.AddComponent<AltTest>().StartCoroutine(Routine());
        }

        static void Log(string s) { PepsimanPlugin.Log.LogInfo("[AltTest] " + s); }
        static void Fail(string s) { PepsimanPlugin.Log.LogError("[AltTest] FAIL " + s); }

        /// <summary>
        /// Skill defs are found by skillName, which is the key with "_NAME" added, so
        /// "PEPSIMAN_LOB" matches "PEPSIMAN_LOB_NAME". Find returns null when nothing matches, and
        /// callers report that as a missing def.
        /// </summary>
        static SkillDef Def(string name)
        {
            return Skills.skillDefs.Find(d => d.skillName == (name + "_NAME"));
        }

        static IEnumerator Routine()
        {
            yield return new WaitForSeconds(5f);
            PepsimanPlugin.AutoRun = false;
            PepsimanPlugin.FreezeOnAttack = false;
            Log("starting run as Pepsiman");
            PepsimanMod.Components.Melee.Debug = true;
            // Asks the game console to move into a Classic Run pregame lobby. The waits that
            // follow give the lobby and the local network user time to appear.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);

            float t = 0f;
            // Polls once per frame for up to 40 seconds of summed frame time. After the timeout
            // only a missing PreGameController counts as failure.
            while ((!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) && t < 40f)
            { t += Time.deltaTime; yield return null; }
            if (!PreGameController.instance) { Fail("pregame never appeared"); Quit(); yield break; }
            yield return new WaitForSeconds(2f);
            NetworkUser.readOnlyLocalPlayersList[0].CmdSetBodyPreference(BodyCatalog.FindBodyIndex("PepsimanBody"));
            yield return new WaitForSeconds(4f);
            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);

            CharacterBody body = null;
            t = 0f;
            // Accepts a body only once it has an input bank and a motor, stands on the ground, and
            // the run has passed 3 seconds of fixed time. Resetting body to null on every frame
            // that misses means a timeout leaves it null, which triggers the Fail below.
            while (t < 120f)
            {
                t += Time.deltaTime;
                if (PlayerCharacterMasterController.instances.Count > 0)
                {
                    CharacterMaster m = PlayerCharacterMasterController.instances[0].master;
                    if (m) body = m.GetBody();
                }
                if (body && body.inputBank && body.characterMotor && body.characterMotor.isGrounded && Run.instance && Run.instance.fixedTime > 3f) break;
                body = null;
                yield return null;
            }
            if (!body) { Fail("player body never spawned"); Quit(); yield break; }

            // Get out of the drop pod before testing.
            if (body.currentVehicle)
            {
                body.currentVehicle.EjectPassenger(body.gameObject);
                yield return new WaitForSeconds(2f);
            }
            // God mode keeps the player alive while enemies and the tests deal damage. It is
            // turned back on before each skill, because the Drink and Dodge cases turn it off.
            body.healthComponent.godMode = true;
            try
            {
                LocalUser lu = body.master.playerCharacterMasterController.networkUser.localUser;
                // Turning off every input map stops the player's real controls from overriding the
                // aim direction the test sets. A failure here is only logged, and the test goes
                // on.
                if (lu != null && lu.inputPlayer != null) { lu.inputPlayer.controllers.maps.SetAllMapsEnabled(false); Log("player input disabled"); }
            }
            catch (Exception e) { Log("could not disable player input: " + e.Message); }
            yield return new WaitForSeconds(2f);
            FizzTracker fizz = body.GetComponent<FizzTracker>();
            SkillLocator loc = body.skillLocator;

            // The aim is flattened to the horizontal plane. It serves as the firing direction for
            // each skill and as the axis of the Beetle row.
            Vector3 aim = new Vector3(body.inputBank.aimDirection.x, 0f, body.inputBank.aimDirection.z).normalized;
            List<CharacterBody> beetles = new List<CharacterBody>();

            // Logs every server-side hit on the player, with the attacker and inflictor names, so
            // unexpected damage shows up in the log.
            GlobalEventManager.onServerDamageDealt += (DamageReport r) =>
            {
                if (r != null && r.victimBody == body)
                    Log("Pepsiman took " + r.damageDealt.ToString("F0") + " damage from " + (r.attackerBody ? r.attackerBody.name : "nobody") +
                        " via " + (r.damageInfo != null && r.damageInfo.inflictor ? r.damageInfo.inflictor.name : "?"));
            };

            // The variant count over all skill slots is only logged. The slot check below reports
            // a failure but does not stop the run.
            int variantCount = 0;
            foreach (GenericSkill g in body.GetComponents<GenericSkill>())
                variantCount += g.skillFamily.variants.Length;
            Log("body skill slots: " + body.GetComponents<GenericSkill>().Length + ", variants " + variantCount +
                ", passive in use: " + AltPassive.Of(body));
            if (body.GetComponents<GenericSkill>().Length < 5) Fail("expected 5 skill slots (4 skills + passive)");

            // Each entry gives the slot to override, the skill key without its "_NAME" suffix, and
            // the display name used in log lines and screenshot names.
            List<(GenericSkill, string, string)> todo = new List<(GenericSkill, string, string)>
            {
                (loc.primary,   "PEPSIMAN_CANTOSS",    "Can Toss"),
                (loc.primary,   "PEPSIMAN_SLAMDUNK",   "Slam Dunk"),
                (loc.primary,   "PEPSIMAN_ROUNDHOUSE", "Roundhouse Rush"),
                (loc.secondary, "PEPSIMAN_CHARGE",     "Shoulder Charge"),
                (loc.secondary, "PEPSIMAN_SHAKE",      "Fizz Shake"),
                (loc.secondary, "PEPSIMAN_LOB",        "Lob"),
                (loc.utility,   "PEPSIMAN_HURDLE",     "Hurdle"),
                (loc.utility,   "PEPSIMAN_DODGE",      "Truck Dodge"),
                (loc.utility,   "PEPSIMAN_DRINK",      "Drink Break"),
                (loc.special,   "PEPSIMAN_BARRICADE",  "Vending Barricade"),
                (loc.special,   "PEPSIMAN_RUSH",       "Pepsi Rush"),
                (loc.special,   "PEPSIMAN_TRUCK",      "Pepsi Truck"),
            };
            foreach (var item in todo)
            {
                SkillDef def = Def(item.Item2);
                if (!def) { Fail(item.Item3 + ": skill def missing"); continue; }

                // Hurdle gets its targets 26 m ahead. Every other skill gets them at the default 4
                // m.
                yield return RefreshBeetles(body, aim, beetles, item.Item2 == "PEPSIMAN_HURDLE" ? 26f : 4f);
                body.healthComponent.godMode = true;
                body.healthComponent.Networkhealth = body.maxHealth;
                // The Lob arcs, so aim it slightly downward.
                body.inputBank.aimDirection = item.Item2 == "PEPSIMAN_LOB" ? (aim * 0.9f + Vector3.down * 0.25f).normalized : aim;
                // Replacement-priority override puts the skill into the slot for this pass only.
                // It is undone at the end of the loop with the same def and priority, so the next
                // entry starts from the slot's own skill.
                item.Item1.SetSkillOverride(body, def, GenericSkill.SkillOverridePriority.Replacement);
                yield return new WaitForSeconds(0.3f);

                // Baseline values taken before firing. Damage, Fizz, movement, height and
                // projectile results are all measured against these.
                float hpBefore = TotalHp(beetles), bodyHpBefore = body.healthComponent.health;
                int fizzBefore = fizz.Stacks;
                Vector3 posBefore = body.footPosition;
                int projBefore = UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Length;

                // Fizz Shake and Pepsi Rush need Fizz, so stacks are added first. fizzBefore is
                // then read again after the short wait, so the logged change covers only what the
                // skill did. Rush gets maxFizz because its check expects the stacks to end at 0.
                if (item.Item2 == "PEPSIMAN_SHAKE") { fizz.Add(10f); yield return new WaitForSeconds(0.2f); fizzBefore = fizz.Stacks; }
                if (item.Item2 == "PEPSIMAN_RUSH") { fizz.Add(StaticValues.maxFizz); yield return new WaitForSeconds(0.2f); fizzBefore = fizz.Stacks; }
                if (item.Item2 == "PEPSIMAN_DRINK")
                {
                    // Drink Break heals, so start it from 40% health.
                    body.healthComponent.godMode = false;
                    // God mode is off so the heal can show. For example, with maxHealth 110 the
                    // player starts at 44 and must reach at least 66 (44 + 22) to pass the check
                    // further down.
                    body.healthComponent.Networkhealth = body.maxHealth * 0.4f;
                    bodyHpBefore = body.healthComponent.health;
                }
                // Readiness is logged apart from the execute result, so a skill that was not ready
                // shows ready=False alongside executed=False.
                bool ready = def.IsReady(item.Item1);
                bool fired = item.Item1.ExecuteIfReady();
                Log(item.Item3 + ": ready=" + ready + " executed=" + fired);
                if (!fired) Fail(item.Item3 + " did not execute");

                float topY = body.transform.position.y;
                bool dodged = false;
                bool propSeen = false;
                int peakProjectiles = 0;
                float sampleT = 0f;
                // Samples every 0.05 s until about 2.2 s, roughly 44 samples, tracking the highest
                // body position, the dodge buff, the peak projectile count, and whether the
                // skill's prop exists.
                while (sampleT < 2.2f)
                {
                    topY = Mathf.Max(topY, body.transform.position.y);
                    if (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) dodged = true;
                    peakProjectiles = Mathf.Max(peakProjectiles, UnityEngine.Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Length);
                    if (item.Item2 == "PEPSIMAN_BARRICADE" && UnityEngine.Object.FindObjectOfType<BarricadeAura>()) propSeen = true;
                    if (item.Item2 == "PEPSIMAN_TRUCK" && UnityEngine.Object.FindObjectOfType<PepsiTruck>()) propSeen = true;
                    // Once the HiddenInvincibility buff is seen during the first 0.2 s, each early
                    // sample deals a 20-damage hit with god mode off. Any drop in health fails
                    // Truck Dodge. fizzBefore is re-read after each hit, so Fizz gained from a hit
                    // is left out of the final result.
                    if (item.Item2 == "PEPSIMAN_DODGE" && dodged && sampleT < 0.2f)
                    {
                        float healthBefore = body.healthComponent.health;
                        body.healthComponent.godMode = false;
                        body.healthComponent.TakeDamage(new DamageInfo { damage = 20f, attacker = null, position = body.corePosition, damageType = DamageType.Generic });
                        Log("Truck Dodge: hit during dodge, health " + healthBefore.ToString("F0") + " -> " + body.healthComponent.health.ToString("F0") +
                            ", fizz " + fizzBefore + " -> " + fizz.Stacks);
                        if (body.healthComponent.health < healthBefore) Fail("Truck Dodge did not ignore a hit");
                        body.healthComponent.godMode = true;
                        fizzBefore = fizz.Stacks;
                    }
                    // Integer steps of 1/20 s taken modulo 5 log about every fifth sample, so
                    // roughly every 0.25 s of the heal.
                    if (item.Item2 == "PEPSIMAN_DRINK" && ((int)(sampleT * 20f) % 5 == 0))
                        Log("  drink t=" + sampleT.ToString("F2") + " health " + body.healthComponent.health.ToString("F0") + " fizz " + fizz.Stacks);
                    // Takes a screenshot only on the sample or two that fall between 0.3 and 0.4
                    // s. The file name is the display name without spaces, for example
                    // alt_CanToss.
                    if (sampleT > 0.3f && sampleT < 0.4f) yield return Shot("alt_" + item.Item3.Replace(" ", ""));
                    yield return new WaitForSeconds(0.05f);
                    sampleT += 0.05f;
                }

                Log(item.Item3 + " result: enemyHp " + hpBefore.ToString("F0") + " -> " + TotalHp(beetles).ToString("F0") +
                    ", fizz " + fizzBefore + " -> " + fizz.Stacks +
                    ", moved " + Vector3.Distance(posBefore, body.footPosition).ToString("F1") +
                    " m, peak height " + (topY - posBefore.y).ToString("F1") +
                    ", projectiles seen " + peakProjectiles +
                    " [" + BeetleDetail(body, beetles) + "], barrier " + body.healthComponent.barrier.ToString("F0") +
                    ", health " + body.healthComponent.health.ToString("F0") + ", rush buff " + body.HasBuff(Buffs.pepsiRush));

                // Sets the expectation for each skill. Damage skills must lower the Beetles' total
                // health by more than 1. Lob must raise the projectile count above the baseline.
                // Barricade and Truck must produce their prop component. Rush must empty Fizz.
                switch (item.Item2)
                {
                    case "PEPSIMAN_CANTOSS": case "PEPSIMAN_SLAMDUNK": case "PEPSIMAN_ROUNDHOUSE":
                    case "PEPSIMAN_CHARGE": case "PEPSIMAN_SHAKE": case "PEPSIMAN_HURDLE":
                        // TotalHp counts only living Beetles, so a kill also counts as a drop in
                        // health.
                        if (TotalHp(beetles) >= hpBefore - 1f) Fail(item.Item3 + " did no damage (enemies out of reach or hit logic broken)");
                        break;
                    case "PEPSIMAN_LOB":
                        if (peakProjectiles <= projBefore) Fail("Lob spawned no projectile");
                        break;
                    case "PEPSIMAN_DRINK":
                        if (body.healthComponent.health < bodyHpBefore + body.maxHealth * 0.2f) Fail("Drink Break healed too little");
                        if (fizz.Stacks <= fizzBefore) Fail("Drink Break gave no Fizz");
                        break;
                    case "PEPSIMAN_BARRICADE": case "PEPSIMAN_TRUCK":
                        if (!propSeen) Fail(item.Item3 + " prop never appeared");
                        break;
                    case "PEPSIMAN_RUSH":
                        if (fizz.Stacks != 0) Fail("Pepsi Rush did not consume Fizz");
                        break;
                }
                // Rise is measured from the foot height before the skill: at least 2 m for Slam
                // Dunk and 3 m for Hurdle.
                if (item.Item2 == "PEPSIMAN_SLAMDUNK" && topY - posBefore.y < 2f) Fail("Slam Dunk never rose off the ground");
                if (item.Item2 == "PEPSIMAN_HURDLE" && topY - posBefore.y < 3f) Fail("Hurdle never left the ground");

                item.Item1.UnsetSkillOverride(body, def, GenericSkill.SkillOverridePriority.Replacement);
                yield return new WaitForSeconds(0.5f);
            }

            // Passives, each checked with a little Fizz stacked first.
            foreach (GenericSkill g in body.GetComponents<GenericSkill>())
            {
                // Only the slot whose skillName is "PepsimanPassive" is tested. The other slots
                // are skipped.
                if (g.skillName != "PepsimanPassive") continue;
                string[] passives = { "PEPSIMAN_PASSIVE_COLLECTOR", "PEPSIMAN_PASSIVE_HURDLER" };
                foreach (string key in passives)
                {
                    SkillDef def = Def(key);
                    if (!def) { Fail(key + " def missing"); continue; }
                    // Ten Fizz are added before each passive so the Fizz armor is present, which
                    // gives the Can Collector armor check something to compare against.
                    fizz.Add(10f);
                    yield return new WaitForSeconds(0.3f);
                    float armorBefore = body.armor;
                    g.SetSkillOverride(body, def, GenericSkill.SkillOverridePriority.Replacement);
                    // Stats are recalculated right away so armor and jump power reflect the
                    // override when they are read.
                    body.RecalculateStats();
                    yield return new WaitForSeconds(0.3f);
                    PassiveKind seen = AltPassive.Of(body);
                    Log(key + ": passive reads as " + seen + ", armor " + armorBefore.ToString("F1") + " -> " + body.armor.ToString("F1") + ", jump power " + body.jumpPower.ToString("F1"));
                    // A reading of NeverStops counts as the override not being picked up by
                    // AltPassive.
                    if (seen == PassiveKind.NeverStops) Fail(key + " was not detected by AltPassive");
                    if (seen == PassiveKind.CanCollector && body.armor >= armorBefore) Fail("Can Collector did not remove the Fizz armor");

                    g.UnsetSkillOverride(body, def, GenericSkill.SkillOverridePriority.Replacement);
                    body.RecalculateStats();
                    yield return new WaitForSeconds(0.3f);
                }
            }
            Log("unlock catalog: " + RoR2.UnlockableCatalog.GetUnlockableDef("Skills.Pepsiman.CanToss") + ", skin: " + RoR2.UnlockableCatalog.GetUnlockableDef("Skins.Pepsiman.Original"));
            Log("DONE");
            Quit();
        }

        /// <summary>
        /// Builds one token per Beetle that still exists: "distance m/health hp" while alive,
        /// otherwise "dead". For example: "4.1m/80hp dead 4.3m/80hp".
        /// </summary>
        static string BeetleDetail(CharacterBody body, List<CharacterBody> list)
        {
            List<string> parts = new List<string>();
            foreach (CharacterBody b in list)
            {
                if (!b) continue;
                parts.Add(b.healthComponent && b.healthComponent.alive ? Vector3.Distance(b.corePosition, body.corePosition).ToString("F1") + "m/" + b.healthComponent.health.ToString("F0") + "hp" : "dead");
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Sums health over living Beetles only. Destroyed or dead entries add nothing, so an empty
        /// list gives 0.
        /// </summary>
        static float TotalHp(List<CharacterBody> list)
        {
            float hp = 0f;
            foreach (CharacterBody b in list)
                if (b && b.healthComponent && b.healthComponent.alive) hp += b.healthComponent.health;
            return hp;
        }

        /// <summary>
        /// Waits for the end of the frame so the capture happens after that frame has been
        /// rendered.
        /// </summary>
        static IEnumerator Shot(string name)
        {
            if (shotDir == null) { shotDir = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "shots"); Directory.CreateDirectory(shotDir); }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, name + ".png"));
        }

        // Keep three living Beetles and put them back at full health in a row ahead of the player
        // before every skill.
        static IEnumerator RefreshBeetles(CharacterBody body, Vector3 flat, List<CharacterBody> beetles, float distance = 4f)
        {
            // Replaces the whole set only when fewer than three Beetles are alive. Survivors are
            // killed and the list is cleared first, so the new set starts fresh.
            int living = 0;
            foreach (CharacterBody b in beetles)
                if (b && b.healthComponent && b.healthComponent.alive) living++;
            if (living < 3)
            {
                foreach (CharacterBody b in beetles)
                    if (b && b.healthComponent && b.healthComponent.alive)
                        b.healthComponent.Suicide();
                beetles.Clear();
                yield return SpawnBeetles(body, flat, beetles);
                // Up to three retries, each one second apart, run while fewer than three Beetles
                // were collected. Each spawn call asks for three, so a retry can leave more than
                // three in the list.
                for (int retry = 0; retry < 3 && beetles.Count < 3; retry++)
                {
                    yield return new WaitForSeconds(1f);
                    yield return SpawnBeetles(body, flat, beetles);
                }
            }
            // Row placement: Cross(up, flat) is the horizontal sideways axis, and (j - 1) * 1.5
            // puts the first three living Beetles at -1.5, 0 and +1.5 m across, at the given
            // distance ahead. j counts only living Beetles.
            int j = 0;
            foreach (CharacterBody b in beetles)
            {
                if (!b || !b.healthComponent.alive) continue;
                b.healthComponent.Networkhealth = b.healthComponent.fullHealth;
                TeleportHelper.TeleportBody(b, body.footPosition + flat * distance + Vector3.Cross(Vector3.up, flat) * (j++ - 1) * 1.5f);
            }
            yield return new WaitForSeconds(0.5f);
        }

        static IEnumerator SpawnBeetles(CharacterBody body, Vector3 flat, List<CharacterBody> beetles)
        {
            // Loads the Beetle spawn card. If it is missing, the test fails and returns with the
            // list unchanged.
            CharacterSpawnCard card = LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/cscBeetle");
            if (!card) { Fail("cscBeetle not found"); yield break; }
            List<GameObject> spawned = new List<GameObject>();
            for (int i = 0; i < 3; i++)
            {
                // Uses the same three-wide row as RefreshBeetles, but always 4 m ahead.
                // RefreshBeetles moves the Beetles to the requested distance afterwards.
                Vector3 pos = body.footPosition + flat * 4f + Vector3.Cross(Vector3.up, flat) * (i - 1) * 1.5f;
                DirectorSpawnRequest req = new DirectorSpawnRequest(card,
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = pos },
                    RoR2Application.rng);
                req.teamIndexOverride = TeamIndex.Monster;
                // The spawn callback collects the spawned master objects. Their bodies are read
                // only after the one-second wait below.
                req.onSpawnedServer = (SpawnCard.SpawnResult r) => { if (r.spawnedInstance) spawned.Add(r.spawnedInstance); };
                DirectorCore.instance.TrySpawnObject(req);
            }
            yield return new WaitForSeconds(1f);
            foreach (GameObject go in spawned)
            {
                CharacterMaster m = go.GetComponent<CharacterMaster>();
                CharacterBody b = m ? m.GetBody() : null;
                if (!b) continue;
                var ai = m.GetComponent<RoR2.CharacterAI.BaseAI>();
                // Turning off the AI keeps the Beetles from acting on their own, so they stay
                // where they were placed as fixed targets.
                if (ai) ai.enabled = false;
                beetles.Add(b);
            }
        }

        /// <summary>
        /// Logs the quit and closes the application. Routine calls this on each failure exit and at
        /// the end.
        /// </summary>
        static void Quit()
        {
            PepsimanPlugin.Log.LogInfo("[AltTest] quitting");
            Application.Quit();
        }
    }
}
