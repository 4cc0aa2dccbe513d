/*
 * Exercises the alternate skills, passive and perk variants and scepter upgrades against one
 * shared Play fixture, then checks start-up behaviour through separate Game runs. AltTests resets
 * the fixture in its constructor. Each test swaps a variant into a slot with With, which finds the
 * skill def in the body's own skill families, applies it as a Replacement override, recalculates
 * stats, runs the test body and removes the override in a finally block. Upgraded nests the
 * pepsiman_scepter command inside With, once before and once after the cast, because each call
 * toggles. AltRunTests instead starts Game instances with config values and flags and asserts on
 * the returned log text.
 */
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace PepsimanMod.Tests;

// Jobs 12-26 in the test process: the alternate skills, the passive and perk slots and the scepter
// upgrades, through the loadout's own skill defs; then the rules they rest on.
[Collection("play")]
public class AltTests
{
    readonly Play p;
    /// <summary>
    /// The fixture is shared by the whole "play" collection, so resetting here starts each test
    /// from Reset's state, whatever the previous test left behind.
    /// </summary>
    public AltTests(Play play) { p = play; p.Reset(); }

    /// <summary>
    /// Searches every variant of every GenericSkill slot on the body, so a token resolves whichever
    /// family holds it; First throws if no def is named token + "_NAME", which fails the test at
    /// once.
    /// </summary>
    SkillDef Def(string token) => p.Body.GetComponents<GenericSkill>().SelectMany(g => g.skillFamily.variants)
        .Select(v => v.skillDef).First(d => d.skillName == token + "_NAME");
    /// <summary>
    /// Single throws unless exactly one slot has that skillName, so a missing or duplicated passive
    /// or perk slot fails here.
    /// </summary>
    GenericSkill Slot(string name) => p.Body.GetComponents<GenericSkill>().Single(g => g.skillName == name);

    // Puts a variant into a slot as picking it in the loadout would, for the length of the test body.
    void With(GenericSkill slot, string token, Action body)
    {
        var def = Def(token);
        // The Replacement priority and the RecalculateStats after it let stat variants such as
        // passives and perks show in armor, damage and jump power before the body runs.
        slot.SetSkillOverride(p.Body, def, GenericSkill.SkillOverridePriority.Replacement);
        p.Body.RecalculateStats();
        // The finally unsets the same def at the same priority even when an assertion throws, so
        // an override can't carry into later tests on the shared body.
        try { body(); }
        finally { slot.UnsetSkillOverride(p.Body, def, GenericSkill.SkillOverridePriority.Replacement); p.Body.RecalculateStats(); }
    }

    /// <summary>
    /// When from is null the hit has no attacker, which the passive test uses to make the body lose
    /// Fizz.
    /// </summary>
    void Hit(CharacterBody from, float damage = 1f) =>
        p.Body.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = from ? from.gameObject : null, position = p.Body.corePosition });

    // Jobs 12-14 and 16-17: the thrown cans hit what they are aimed at; Fizz Shake's price.
    [Fact]
    public void CansHitWhatTheyAreAimedAtAndFizzShakeCostsFiveFizzAndIsRefusedBelow()
    {
        var beetle = p.Beetle(new Vector3(0f, 0f, 5f));
        beetle.healthComponent.godMode = false;
        float hp = beetle.healthComponent.health;
        // The aim runs from aimOrigin to the beetle's core, so both thrown skills below target the
        // beetle five units ahead.
        p.Input.aimDirection = (beetle.corePosition - p.Input.aimOrigin).normalized;
        With(p.Body.skillLocator.primary, "PEPSIMAN_CANTOSS", () => { Assert.True(p.Body.skillLocator.primary.ExecuteIfReady()); p.Run(0.5f); });
        Assert.True(beetle.healthComponent.health < hp, "Can Toss missed");
        // The baseline is taken again so that Lob's damage is judged apart from Can Toss's.
        hp = beetle.healthComponent.health;
        With(p.Body.skillLocator.secondary, "PEPSIMAN_LOB", () => { Assert.True(p.Body.skillLocator.secondary.ExecuteIfReady()); p.Run(1.2f); });
        Assert.True(beetle.healthComponent.health < hp, "Lob missed");

        var secondary = p.Body.skillLocator.secondary;
        With(secondary, "PEPSIMAN_SHAKE", () =>
        {
            // Emptying Fizz and then adding 4 puts the stacks one below the price of five. The
            // first ExecuteIfReady must be refused and must leave all 4 stacks.
            p.Fizz.ConsumeAll();
            p.Fizz.Add(4f);
            Assert.False(secondary.ExecuteIfReady());
            p.Run(0.1f);
            Assert.Equal(4, p.Fizz.Stacks);
            // One more stack reaches exactly five, so the cast must succeed and end at 0 stacks.
            p.Fizz.Add(1f);
            hp = beetle.healthComponent.health;
            Assert.True(secondary.ExecuteIfReady());
            p.Run(0.5f);
            Assert.Equal(0, p.Fizz.Stacks);            // the pulse itself gives none back
            Assert.True(beetle.healthComponent.health < hp, "the shake did no damage");
        });
    }

    // Jobs 19-21: Truck Dodge ignores a hit and is paid 2 Fizz for it; Drink Break heals 30 %,
    // gives 7 Fizz and costs 30 armor while it lasts.
    [Fact]
    public void TruckDodgeTurnsAHitIntoTwoFizzAndDrinkBreakHealsGivesSevenFizzAndLowersArmor()
    {
        var beetle = p.Beetle(new Vector3(0f, 0f, 8f));
        var hc = p.Body.healthComponent;
        var utility = p.Body.skillLocator.utility;
        With(utility, "PEPSIMAN_DODGE", () =>
        {
            Assert.Equal(2, utility.maxStock);
            Assert.True(utility.ExecuteIfReady());
            // A single frame step separates the cast from the hit. The 20-damage hit must then
            // leave health full and pay 2 Fizz.
            StandIn.Engine.Frame();
            Hit(beetle, 20f);
            Assert.Equal(hc.fullHealth, hc.health);
            Assert.Equal(2, p.Fizz.Stacks);
            // After 0.7 s the same hit must lower health, so the dodge has ended by then.
            p.Run(0.7f);
            Hit(beetle, 20f);
            Assert.True(hc.health < hc.fullHealth, "still dodging after 0.7 s");
        });
        // Running 1 s and then emptying Fizz clears the 2 stacks the dodge paid, so Drink Break's
        // 7 stacks are counted from zero.
        p.Run(1f);
        p.Fizz.ConsumeAll();
        // Health set to 40 % lets the 30 % heal reach 70 % without being capped at full; the upper
        // bound allows 4 points of regeneration.
        hc.Networkhealth = hc.fullHealth * 0.4f;
        With(utility, "PEPSIMAN_DRINK", () =>
        {
            float armor = p.Body.armor;
            Assert.True(utility.ExecuteIfReady());
            p.Run(0.1f);
            Assert.Equal(7, p.Fizz.Stacks);
            // The expected value is the starting armor plus 7 stacks of Fizz armor at half rate,
            // minus 30. If FizzArmorPerStack gave 2, that is armor + 7 − 30 = armor − 23.
            Assert.Equal(armor + 7 * StaticValues.FizzArmorPerStack(p.Body.level) * 0.5f - 30f, p.Body.armor, 2);   // All In keeps half
            p.Run(1.6f);
            Assert.InRange(hc.health, hc.fullHealth * 0.7f, hc.fullHealth * 0.7f + 4f);   // 30 %, and a little regen
        });
    }

    // Job 22: Pepsi Rush spends all Fizz for a boost that lasts 3 s + 0.4 s a stack.
    [Fact]
    public void PepsiRushSpendsAllFizzOnABoostThatLastsLongerWithMoreFizz()
    {
        var special = p.Body.skillLocator.special;
        With(special, "PEPSIMAN_RUSH", () =>
        {
            p.Fizz.Add(10f);
            // armorNoFizz removes the half-rate armor of the 10 stacks, because Pepsi Rush spends
            // all Fizz and the check after the cast expects that armor plus 60.
            float damage = p.Body.damage, armorNoFizz = p.Body.armor - 10 * StaticValues.FizzArmorPerStack(p.Body.level) * 0.5f;
            Assert.True(special.ExecuteIfReady());
            p.Run(0.3f);
            Assert.Equal(0, p.Fizz.Stacks);
            Assert.True(p.Body.HasBuff(Buffs.pepsiRush));
            p.Body.RecalculateStats();
            Assert.Equal(armorNoFizz + 60f, p.Body.armor, 2);
            // The 1.25 factor from 10 Fizz is divided out and 1.4 applied. A pre-cast damage of
            // 12.5 gives 10 × 1.4 = 14.
            Assert.Equal(damage / 1.25f * 1.4f, p.Body.damage, 2);  // All In's +25 % for 10 Fizz is gone, +40 %
            // 0.3 s already run plus 6.5 s is 6.8 s, inside the 3 + 0.4 × 10 = 7 s boost. 0.6 s
            // more reaches 7.4 s, past its end.
            p.Run(6.5f);
            Assert.True(p.Body.HasBuff(Buffs.pepsiRush), "ended before 7 s");
            p.Run(0.6f);
            Assert.False(p.Body.HasBuff(Buffs.pepsiRush), "lasted past 7 s");
        });
    }

    // Jobs 24-25: passives and perks as stats.
    [Fact]
    public void PassivesAndPerksChangeArmorJumpDamageFizzLossAndGiveSwagger()
    {
        // This is the Fizz armor for 10 stacks at the current level; the default perk is expected
        // to give half of it.
        var fizzArmor = 10 * StaticValues.FizzArmorPerStack(p.Body.level);
        p.Fizz.Add(10f);
        p.Body.RecalculateStats();
        float armor = p.Body.armor, jump = p.Body.jumpPower, damage = p.Body.damage;
        Assert.Equal(p.Body.baseArmor + fizzArmor * 0.5f, armor, 2);        // All In (the first perk): half the armor
        // 10 stacks × 2.5 % = +25 %, hence the factor of 1.25.
        Assert.Equal(p.Body.baseDamage * 1.25f, damage, 2);                  // +2.5 % a stack
        // Each With swaps the passive only inside its lambda, so the stored armor and jump values
        // stay the reference for the checks that follow.
        With(Slot("PepsimanPassive"), "PEPSIMAN_PASSIVE_COLLECTOR", () => Assert.Equal(p.Body.baseArmor, p.Body.armor, 2));
        With(Slot("PepsimanPassive"), "PEPSIMAN_PASSIVE_HURDLER", () => Assert.Equal(jump * 1.15f, p.Body.jumpPower, 2));
        // A hit with no attacker at 10 stacks loses a third, 3.33, times 1.5, which is 5, so 5
        // stacks must remain.
        Hit(null);
        Assert.Equal(10 - 5, p.Fizz.Stacks);                                 // a third x1.5, rounded up

        With(Slot("PepsimanPerk"), "PEPSIMAN_PERK_HITRUN", () =>
        {
            // Hit and Run expects those 5 remaining stacks at full armor rate, and 0.85 of base
            // damage.
            Assert.Equal(p.Body.baseArmor + 5 * StaticValues.FizzArmorPerStack(p.Body.level), p.Body.armor, 2);
            Assert.Equal(p.Body.baseDamage * 0.85f, p.Body.damage, 2);
            float speed = p.Body.moveSpeed, cd = p.Body.skillLocator.utility.cooldownScale;
            var beetle = p.Beetle(new Vector3(0f, 0f, 2.5f));
            // Melee.Strike must report exactly one target: the beetle 2.5 ahead, inside a 2.7
            // radius centred 1.7 ahead.
            Assert.Equal(1, Melee.Strike(p.Body, p.Body.corePosition + Vector3.forward * 1.7f, 2.7f, new Melee.Hit { damageCoefficient = 0.01f }));
            p.Body.RecalculateStats();
            Assert.True(p.Body.HasBuff(Buffs.swagger));
            Assert.Equal(speed * 1.3f, p.Body.moveSpeed, 2);
            Assert.Equal(cd * 0.5f, p.Body.skillLocator.utility.cooldownScale, 2);
            // Swagger must be gone after 1.6 s.
            p.Run(1.6f);
            Assert.False(p.Body.HasBuff(Buffs.swagger));
        });
    }

    // Job 24: Can Collector kills drop healing cans now and then; other passives never do.
    [Fact]
    public void CanCollectorKillsSometimesDropAHealingCan()
    {
        int Drops(int kills)
        {
            // Earlier pickups are destroyed first, so the count holds only drops from these kills.
            foreach (var c in UObject.FindObjectsOfType<PepsiPickup>()) UObject.DestroyImmediate(c.gameObject);
            for (int i = 0; i < kills; i++)
            {
                var b = p.Beetle(new Vector3(0f, 0f, 2.5f));
                b.healthComponent.godMode = false;
                // The player is the attacker of each 1e6-damage kill, so the drops can be matched
                // by owner.
                b.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = p.Body.gameObject, position = b.corePosition });
                StandIn.Engine.Frame();
            }
            return UObject.FindObjectsOfType<PepsiPickup>().Count(c => c.owner == p.Body);
        }
        // With the default passive, 20 kills must drop nothing. With Can Collector, 40 kills must
        // drop between 2 and 20, a range that allows for chance.
        Assert.Equal(0, Drops(20));
        With(Slot("PepsimanPassive"), "PEPSIMAN_PASSIVE_COLLECTOR", () => Assert.InRange(Drops(40), 2, 20));
    }

    // Job 26: pepsiman_scepter switches the current special to its upgrade and back, for the host's own player only.
    [Fact]
    public void ScepterCommandTogglesTheSpecialsUpgradeForTheHostsPlayerOnly()
    {
        var special = p.Body.skillLocator.special;
        string before = special.skillDef.skillName;
        // A null user must leave the special unchanged. The host user's two calls then switch it
        // to the upgrade and back.
        Play.Cmd(null, "pepsiman_scepter");
        Assert.Equal(before, special.skillDef.skillName);
        Play.Cmd(p.User, "pepsiman_scepter");
        Assert.Equal("PEPSIMAN_SCEPTER_MACHINE_NAME", special.skillDef.skillName);
        Play.Cmd(p.User, "pepsiman_scepter");
        Assert.Equal(before, special.skillDef.skillName);
        With(special, "PEPSIMAN_TRUCK", () =>
        {
            Play.Cmd(p.User, "pepsiman_scepter");
            // The finally toggles back even if the assertion fails, so the Truck def removed by
            // With isn't left upgraded.
            try { Assert.Equal("PEPSIMAN_SCEPTER_TRUCK_NAME", special.skillDef.skillName); }
            finally { Play.Cmd(p.User, "pepsiman_scepter"); }
            Assert.Equal("PEPSIMAN_TRUCK_NAME", special.skillDef.skillName);
        });
    }

    // Job 26: the four upgrades. Each is cast through the dev toggle.
    void Upgraded(string baseToken, Action cast)
    {
        With(p.Body.skillLocator.special, baseToken, () =>
        {
            Play.Cmd(p.User, "pepsiman_scepter");
            try { cast(); }
            finally { Play.Cmd(p.User, "pepsiman_scepter"); }
        });
    }

    [Fact]
    public void OverdriveKeepsFizzDrainsItAndEndsInvulnerableAndConvoyCallsThreeTrucksThatLeaveSoda()
    {
        var special = p.Body.skillLocator.special;
        Upgraded("PEPSIMAN_RUSH", () =>
        {
            p.Fizz.Add(10f);
            Assert.True(special.ExecuteIfReady());
            p.Run(0.3f);
            Assert.True(p.Body.HasBuff(Buffs.overdrive));
            // Overdrive keeps the Fizz: the range 9 to 10 allows one drain tick in the first 0.3
            // s. After three drain intervals, 6 to 8 stacks must remain.
            Assert.InRange(p.Fizz.Stacks, 9, 10);
            p.Run(ScepterValues.overdriveDrainInterval * 3f);
            Assert.InRange(p.Fizz.Stacks, 6, 8);
            // Together with the time already run, the test expects Overdrive to be over and
            // HiddenInvincibility to be on.
            p.Run(ScepterValues.overdriveBase + ScepterValues.overdrivePerFizz * 10f - 1f);
            Assert.False(p.Body.HasBuff(Buffs.overdrive));
            Assert.True(p.Body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        });
        Upgraded("PEPSIMAN_TRUCK", () =>
        {
            var beetles = new[] { -3f, 0f, 3f }.Select(x => p.Beetle(new Vector3(x, 0f, 10f))).ToList();
            // godMode keeps the three beetles alive, so the sticky soda left by the trucks can be
            // measured on one of them.
            foreach (var b in beetles) b.healthComponent.godMode = true;
            Assert.True(special.ExecuteIfReady());
            p.Run(0.5f);
            Assert.Equal(ScepterValues.convoyTrucks, UObject.FindObjectsOfType<PepsiTruck>().Length);
            // Each truck must have no Collider at all, since the true argument includes inactive
            // children.
            Assert.All(UObject.FindObjectsOfType<PepsiTruck>(), t => Assert.Empty(t.GetComponentsInChildren<Collider>(true)));
            p.Run(1f);
            var sticky = beetles.Where(b => b && b.HasBuff(Buffs.stickySoda)).ToList();
            Assert.NotEmpty(sticky);
            var soda = sticky[0];
            soda.healthComponent.godMode = false;
            soda.RecalculateStats();
            // Sticky soda must cut speed to base / 1.25, and a 10-damage hit must cost 12 health,
            // a factor of 1.2.
            Assert.Equal(soda.baseMoveSpeed / 1.25f, soda.moveSpeed, 2);
            float hp = soda.healthComponent.health;
            soda.healthComponent.TakeDamage(new DamageInfo { damage = 10f, position = soda.corePosition });
            Assert.Equal(hp - 12f, soda.healthComponent.health, 1);
        });
    }

    [Fact]
    public void FortifiedDispenserShootsEnemiesAndVendingApocalypseDropsTwoMachinesWhoseCansExplode()
    {
        var special = p.Body.skillLocator.special;
        var beetle = p.Beetle(new Vector3(8f, 0f, 12f));
        beetle.healthComponent.godMode = false;
        float hp = beetle.healthComponent.health;
        Upgraded("PEPSIMAN_BARRICADE", () =>
        {
            Assert.True(special.ExecuteIfReady());
            // After 3 s the aura must be fortified and must have hurt the beetle placed off to the
            // side at (8, 0, 12).
            p.Run(3f);
            Assert.True(UObject.FindObjectOfType<BarricadeAura>().fortified);
            Assert.True(beetle.healthComponent.health < hp, "the dispenser never hit");
        });

        // 15 Fizz sets the expected can count: CanPairs(15) × cansPerPair.
        p.Fizz.Add(15f);
        p.Input.aimDirection = new Vector3(0f, -0.8f, 0.6f);
        Upgraded("PEPSIMAN_SPECIAL", () =>
        {
            Assert.True(special.ExecuteIfReady());
            p.Run(0.2f);
            p.Tap(ref p.Input.skill1);                 // confirm the spot
            var drops = new HashSet<PepsiMachineDrop>();
            var cans = new HashSet<PepsiPickup>();
            // Over 240 frames, each drop and each non-barrier can is kept in a set, so objects
            // destroyed later still count. Once a can exists, the body is moved 40 units back,
            // away from them.
            for (int i = 0; i < 240; i++)
            {
                StandIn.Engine.Frame();
                foreach (var d in UObject.FindObjectsOfType<PepsiMachineDrop>()) drops.Add(d);
                foreach (var c in UObject.FindObjectsOfType<PepsiPickup>()) if (!c.barrier) cans.Add(c);
                if (cans.Count > 0) TeleportHelper.TeleportBody(p.Body, new Vector3(0f, 0f, -40f));
            }
            Assert.Equal(2, drops.Count);
            Assert.Equal(StaticValues.CanPairs(15) * ScepterValues.cansPerPair, cans.Count);
            // Unity's bool conversion makes First pick a can that isn't destroyed; the beetle is
            // placed 2 units to its right.
            var left = cans.First(c => c);
            var near = p.Beetle(left.transform.position + Vector3.right * 2f);
            near.healthComponent.godMode = false;
            float nearHp = near.healthComponent.health;
            p.Run(25f);                                 // the cans expire uncollected
            // A destroyed Unity object converts to false, so this checks that the can expired; the
            // beetle's lost health shows it exploded.
            Assert.False(left, "the can never expired");
            Assert.True(near.healthComponent.health < nearHp, "an expired can did not explode");
        });
    }
}

// Job 26 as the host runs it: the registration with the Ancient Scepter mod.
public class AltRunTests
{
    [Fact]
    public void TheFourUpgradesAreRegisteredWithTheScepterModOnlyWhenItIsInstalled()
    {
        // Without AddScepter the log must report the scepter mod as absent. With it, the log must
        // show four registrations and the Truck mapping.
        Assert.Contains("Ancient Scepter mod not installed", new Game().Run());
        var g = new Game();
        g.AddScepter();
        string log = g.Run();
        Assert.Contains("[Pepsiman] registered 4 Ancient Scepter upgrades", log);
        Assert.Contains("Registered scepter skill PEPSIMAN_SCEPTER_TRUCK_NAME for PepsimanBody (PEPSIMAN_TRUCK_NAME)", log);
    }

    // Jobs 12-24 as the mod's AltTest checks them: every alternate skill and passive, to DONE and quit.
    [Fact]
    public void AltTestRunsEveryAlternateToDoneWithoutFail()
    {
        var g = new Game();
        g.Config("Fizz", "DecayOverTime", "true");
        g.Flag("alttest");
        string log = g.Run();
        Assert.Contains("[AltTest] DONE", log);
        // If either line is missing its IndexOf is −1, so this also fails when "quitting" never
        // appears. The log is the failure message.
        Assert.True(log.IndexOf("[AltTest] quitting") > log.IndexOf("[AltTest] DONE"), log);
        Assert.DoesNotContain("FAIL", log);
    }

    // Job 26: PlayTest's scepter rounds, the four specials and the Pepsi Machine alone, each to its end.
    [Fact]
    public void PlayTestRunsItsScepterRoundsToTheEnd()
    {
        // Both flag sets run in parallel. AsOrdered keeps logs[0] for the plain scepter round and
        // logs[1] for machineonly, which the last two assertions rely on.
        string[] logs = new[] { new[] { "playtest", "scepter" }, new[] { "playtest", "scepter", "machineonly" } }
            .AsParallel().AsOrdered().Select(flags =>
            {
                var g = new Game();
                g.Config("Dev", "DevMode", "true");
                g.Flag(flags);
                return g.Run();
            }).ToArray();
        foreach (string log in logs)
        {
            Assert.Contains("[PlayTest] scepter tests: done", log);
            Assert.DoesNotContain("FAIL", log);
        }
        Assert.Contains("SCEPTER PEPSIMAN_TRUCK_NAME: skill now 'PEPSIMAN_SCEPTER_TRUCK_NAME'", logs[0]);
        Assert.Contains("MACHINE scepter: skill 'PEPSIMAN_SCEPTER_MACHINE_NAME'", logs[1]);
    }
}
