/*
 * Checks Pepsiman's kit inside the one shared game that Play boots: the pod spawn, auto-run
 * steering, Fizz gain, armor, loss and decay, the four skills, counter cans, the Pepsi machine and
 * the fizz console command. The "play" collection hands every test the same Play instance and
 * turns off parallel runs. Each test starts with Reset, so the body is idle at the origin facing
 * +z. Tests move time forward with p.Run or single StandIn.Engine.Frame calls. They read results
 * from the body, its FizzTracker and the Weapon state machine.
 */
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace PepsimanMod.Tests;

// Jobs 5-11 and 28 in the test process: the run as Pepsiman, auto-run, Fizz, the four base skills
// and the Fizz console command, then the rules they rest on.
[Collection("play")]
public class KitTests
{
    readonly Play p;
    /// <summary>
    /// xUnit builds this class anew for each fact, so every test starts after a Reset of the shared
    /// game.
    /// </summary>
    public KitTests(Play play) { p = play; p.Reset(); }

    /// <summary>
    /// Horizontal distance from the origin, with y dropped so jumping or ground height doesn't
    /// count; (3, 5, 4) gives 5.
    /// </summary>
    static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

    // Job 5
    [Fact]
    public void TheRunStartsAsPepsimanInTheVendingMachinePodWhichLetsHimOut()
    {
        Assert.StartsWith("PepsimanBody", p.Body.name);
        Assert.StartsWith("PepsiMachinePod", p.PodName);
        // Play's constructor measures this from the body's spawn until it is out of the vehicle
        // and grounded.
        Assert.InRange(p.EjectedAfter, 1f, 8f);
    }

    // Job 6
    [Fact]
    public void AutoRunFollowsTheAimSteersSidewaysAndIgnoresBack()
    {
        // Reset leaves auto-run off, so this test switches it on, and the next test's Reset
        // switches it off again.
        PepsimanPlugin.AutoRun = true;
        Vector3 start = p.Body.footPosition;
        p.Run(0.5f);
        Vector3 d = p.Body.footPosition - start;
        // With no input he runs along the aim (+z after Reset): over 2 m in 0.5 s and under 0.1 m
        // sideways. The message adds the Body machine's state.
        Assert.True(d.z > 2f && Mathf.Abs(d.x) < 0.1f, "no input: " + d + " in " + EntityStateMachine.FindByCustomName(p.Body.gameObject, "Body").state);
        Assert.True(p.Body.isSprinting);

        p.Input.moveVector = Vector3.right;          // D
        start = p.Body.footPosition;
        p.Run(0.5f);
        d = p.Body.footPosition - start;
        // Right input steers without stopping the run: x and z must each grow by more than 1 m.
        Assert.True(d.x > 1f && d.z > 1f, "D: " + d);

        p.Input.moveVector = Vector3.back;           // S
        start = p.Body.footPosition;
        p.Run(0.5f);
        d = p.Body.footPosition - start;
        // Back input is ignored: he still runs forward, and sideways drift stays under a tenth of
        // the forward distance.
        Assert.True(d.z > 2f && Mathf.Abs(d.x) < 0.1f * d.z, "S: " + d);
    }

    // Job 7
    [Fact]
    public void MeleeHitsGiveFizzWhichArmorsAndShowsOnTheHudAndHitsTakenCostIt()
    {
        var beetle = p.Beetle(new Vector3(0f, 0f, 2.5f));
        // Strike is called directly with a sphere 1.7 m ahead and 2.7 m wide, which covers the
        // beetle 2.5 m out, and it must report one target. The tiny damage coefficient keeps the
        // beetle alive for the later hit.
        Assert.True(Melee.Strike(p.Body, p.Body.corePosition + Vector3.forward * 1.7f, 2.7f, new Melee.Hit { fizzPerHit = 9f, damageCoefficient = 0.01f }) == 1);
        Assert.Equal(9, p.Fizz.Stacks);
        p.Run(0.6f);
        // Each stack gives 2 armor times ArmorKept, so under All In this is 9 × 2 × 0.5 = 9 over
        // base armor.
        Assert.Equal(p.Body.baseArmor + 9 * 2f * ArmorKept(), p.Body.armor, 3);
        var hud = RoR2.UI.HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == p.Body.gameObject);
        var fill = hud.GetComponent<FizzBar>().GetComponentsInChildren<UnityEngine.UI.Image>().Single(i => i.name == "Fill");
        // The HUD that follows this body carries a FizzBar whose child Image named Fill shows
        // stacks out of 15, so 9 stacks fill 0.6.
        Assert.Equal(9f / 15f, fill.fillAmount, 3);

        Hit(beetle);
        // At scale 1.5 the loss is ceil(3 × 1.5) = ceil(4.5) = 5, which leaves 4. At scale 1 it is
        // 3, which leaves 6.
        Assert.Equal(9 - Mathf.CeilToInt(9 / 3f * AltHooks.FizzLossScale(p.Body)), p.Fizz.Stacks);   // a third (All In: x1.5), rounded up
    }

    // The default perk, All In, keeps half the Fizz armor.
    float ArmorKept() => AltPassive.PerkOf(p.Body) == PerkKind.AllIn ? 0.5f : 1f;

    /// <summary>
    /// If from is null or a destroyed object, Unity's bool test fails and the hit has no attacker.
    /// The counter-can tests vary the attacker's distance.
    /// </summary>
    void Hit(CharacterBody from, float damage = 1f) =>
        p.Body.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = from ? from.gameObject : null, position = p.Body.corePosition });

    // Job 7, the rules: loss per hit and its cooldown, one stack while Armored, armor per stack by level,
    // diminishing gain per extra target, the barrier cap per second.
    [Fact]
    public void FizzLossIsAThirdOnceACooldownAndOneStackWhileArmored()
    {
        p.Fizz.Add(15f);
        // 15 − ceil(5 × scale): 10 at scale 1, or 15 − ceil(7.5) = 7 at scale 1.5.
        int left = 15 - Mathf.CeilToInt(15 / 3f * AltHooks.FizzLossScale(p.Body));
        Hit(null);
        Assert.Equal(left, p.Fizz.Stacks);
        Hit(null);                                     // inside Balance/FizzLossCooldown
        Assert.Equal(left, p.Fizz.Stacks);
        // Waits out the cooldown with a 0.05 s margin so the next hit counts, then Armored limits
        // its loss to a single stack.
        p.Run(PepsimanPlugin.FizzLossCooldown + 0.05f);
        p.Body.AddTimedBuff(Buffs.armored, 0.5f);
        Hit(null);
        Assert.Equal(left - 1, p.Fizz.Stacks);
    }

    /// <summary>
    /// At level 11, ten levels above 1, base armor gains levelArmor × 10. Each of the 15 stacks
    /// gives 2 + FizzArmorPerLevel × 10, halved again under All In. RecalculateStats is called
    /// directly, so no frames need to pass.
    /// </summary>
    [Fact]
    public void FizzArmorPerStackGrowsWithLevel()
    {
        p.Fizz.Add(15f);
        p.Body.level = 11f;
        p.Body.RecalculateStats();
        Assert.Equal(p.Body.baseArmor + p.Body.levelArmor * 10f + 15 * (2f + PepsimanPlugin.FizzArmorPerLevel * 10f) * ArmorKept(), p.Body.armor, 3);
    }

    [Fact]
    public void ExtraTargetsOfOneHitGiveLessFizzAndBarrierIsCappedPerSecond()
    {
        // Three beetles at x = −1, 0 and 1 all fall inside the strike sphere.
        for (int i = 0; i < 3; i++) p.Beetle(new Vector3(i - 1f, 0f, 2.5f));
        var hit = new Melee.Hit { fizzPerHit = 1f, damageCoefficient = 0.001f, grantBarrier = true };
        Assert.Equal(3, Melee.Strike(p.Body, p.Body.corePosition + Vector3.forward * 1.7f, 2.7f, hit));
        // The sum 1.96 reads as 1, so Stacks counts whole stacks only.
        Assert.Equal(1, p.Fizz.Stacks);                // 1 + 0.6 + 0.36, not 3
        // Five more strikes in the same instant would give more barrier than the cap allows. The
        // barrier must sit at BarrierPerSecondCap × full health, to one decimal place.
        for (int i = 0; i < 5; i++) Melee.Strike(p.Body, p.Body.corePosition + Vector3.forward * 1.7f, 2.7f, hit);
        Assert.Equal(PepsimanPlugin.BarrierPerSecondCap * p.Body.healthComponent.fullHealth, p.Body.healthComponent.barrier, 1);
    }

    [Fact]
    public void FizzFadesWithDecayOverTimeAndHoldsWithout()
    {
        p.Fizz.Add(5f);
        PepsimanPlugin.FizzDecay = true;               // as Fizz/DecayOverTime = true leaves it for the next body
        // A second Pepsiman body 20 m away, made after the switch. The player's body was made with
        // decay off and must keep its 5 stacks.
        var other = UObject.Instantiate(BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("PepsimanBody")), new Vector3(20f, 1f, 0f), Quaternion.identity).GetComponent<CharacterBody>();
        try
        {
            p.Run(0.1f);
            other.GetComponent<FizzTracker>().Add(5f);
            p.Run(4f);
            Assert.Equal(0, other.GetComponent<FizzTracker>().Stacks);
            Assert.Equal(5, p.Fizz.Stacks);
        }
        finally { UObject.Destroy(other.gameObject); }
    }

    // Job 8
    [Fact]
    public void PrimaryPunchesPunchesAndKicksAnEnemyAheadForFizz()
    {
        var beetle = p.Beetle(new Vector3(0f, 0f, 2.5f));
        // godMode keeps the beetle standing for all 120 frames, so every move of the combo has a
        // target.
        beetle.healthComponent.godMode = true;
        var clips = new List<string>();
        // Pressed on the frame before the loop, then pushed true on every frame, so the button
        // reads as held.
        p.Input.skill1.PushState(true);
        for (int i = 0; i < 120; i++)
        {
            p.Input.skill1.PushState(true);
            StandIn.Engine.Frame();
            // Adds a Punch clip name only when it differs from the last one, which gives the order
            // of moves.
            if (p.Weapon.state is States.Punch punch && (clips.Count == 0 || clips[^1] != punch.Clip)) clips.Add(punch.Clip);
        }
        p.Input.skill1.PushState(false);
        // Only the first three are checked, since the combo may go on past the kick.
        Assert.Equal(new[] { "PunchL", "PunchR", "Kick" }, clips.Take(3));
        Assert.True(p.Fizz.Stacks >= 3, "fizz " + p.Fizz.Stacks);
    }

    /// <summary>
    /// Spawns the game's Fireball prefab on the monster team and renames it, so one prefab can test
    /// the denylist, which matches parts of the name. Zero forward speed keeps it where it was
    /// placed.
    /// </summary>
    GameObject EnemyProjectile(Vector3 at, string name)
    {
        var go = UObject.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/Fireball"), at, Quaternion.identity);
        go.name = name;
        go.GetComponent<RoR2.Projectile.ProjectileController>().teamFilter.teamIndex = TeamIndex.Monster;
        var simple = go.GetComponent<RoR2.Projectile.ProjectileSimple>();
        if (simple) simple.desiredForwardSpeed = 0f;
        return go;
    }

    [Fact]
    public void APunchParriesEnemyProjectilesInReachExceptDenylistedOnes()
    {
        Assert.True(p.Body.skillLocator.primary.ExecuteIfReady());
        // Both are placed 3.5 m ahead and 1 m up, after the punch has started. The one named with
        // "Lunar" is on the default denylist.
        var fireball = EnemyProjectile(p.Body.corePosition + new Vector3(-0.5f, 1f, 3.5f), "Fireball(Clone)");
        var lunar = EnemyProjectile(p.Body.corePosition + new Vector3(0.5f, 1f, 3.5f), "LunarShard(Clone)");
        p.Run(0.3f);
        // Unity's bool test is false for a destroyed object, so the parried fireball no longer
        // exists.
        Assert.False(fireball, "the fireball was not parried");
        Assert.True(lunar, "a denylisted projectile was parried");
        // A single parry gives 0.5, which is below one whole stack.
        Assert.Equal(0, p.Fizz.Stacks);                // 0.5 per parry
        // The denylisted projectile is still alive, so it is removed here, as Reset also would.
        UObject.Destroy(lunar);
    }

    // Job 9
    [Fact]
    public void UppercutLaunchesAndARangedHitThrowsACounterCanWorthTwoFizz()
    {
        var near = p.Beetle(new Vector3(0f, 0f, 2f));
        var far = p.Beetle(new Vector3(0f, 0f, 20f));
        // The highest points of the player and the near beetle are tracked against their starting
        // heights over 60 frames.
        float y0 = p.Body.transform.position.y, ny0 = near.transform.position.y, top = y0, ntop = ny0;
        p.Tap(ref p.Input.skill2);
        Hit(far);                                      // 20 m away, while the uppercut plays
        // Counted right after the hit, before any frame passes, by the can prefab's name prefix.
        int cans = UObject.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Count(c => c.name.StartsWith(CanProjectile.PrefabName));
        for (int i = 0; i < 60; i++)
        {
            StandIn.Engine.Frame();
            top = Mathf.Max(top, p.Body.transform.position.y);
            if (near) ntop = Mathf.Max(ntop, near.transform.position.y);
        }
        Assert.Equal(1, cans);
        Assert.True(top - y0 > 1.5f, "rise " + (top - y0));
        Assert.True(ntop - ny0 > 1f, "enemy rise " + (ntop - ny0) + " alive " + (near ? near.healthComponent.alive + " hp " + near.healthComponent.health : "gone"));
        Assert.Equal(4, p.Fizz.Stacks);                // 2 for the uppercut's hit, 2 for the can's
    }

    /// <summary>
    /// Goes through the conditions in turn: no uppercut, an attacker inside the minimum range, the
    /// per-second limit, the grace running out, and a hit just after a finished uppercut.
    /// </summary>
    [Fact]
    public void CounterCansNeedARangedAttackerTheUppercutOrItsGraceAndKeepTheirRate()
    {
        var close = p.Beetle(new Vector3(3f, 0f, 0f));
        var far = p.Beetle(new Vector3(0f, 0f, 20f));
        // Counts cans that exist now, not all cans ever thrown. So 0 after the 1.2 s wait means
        // the earlier can is gone and no new one was thrown.
        int Cans() => UObject.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Count(c => c.name.StartsWith(CanProjectile.PrefabName));
        Hit(far);
        Assert.Equal(0, Cans());                       // no uppercut
        p.Tap(ref p.Input.skill2);
        Hit(close);
        Assert.Equal(0, Cans());                       // closer than Counter/MinRange
        Hit(far);
        Hit(far);
        Assert.Equal(1, Cans());                       // Counter/MaxPerSecond
        p.Run(1.2f);
        Hit(far);
        Assert.Equal(0, Cans());                       // grace over
        p.Tap(ref p.Input.skill2);
        while (p.Weapon.state is States.Uppercut) StandIn.Engine.Frame();
        Hit(far);
        Assert.Equal(1, Cans());                       // within Counter/GraceSeconds after it
    }

    // Job 10
    [Fact]
    public void SlideCarriesForwardArmoredAndStrikes()
    {
        var beetle = p.Beetle(new Vector3(0f, 0f, 4f));
        float hp = beetle.healthComponent.health;
        Vector3 start = p.Body.footPosition;
        p.Tap(ref p.Input.skill3);
        // Checked right after the tap, before any time passes.
        Assert.True(p.Body.HasBuff(Buffs.armored));
        p.Run(0.8f);
        Assert.True(p.Body.footPosition.z - start.z > 5f, "slid " + (p.Body.footPosition - start));
        // The beetle counts as struck if it is gone or has lost health.
        Assert.True(!beetle || beetle.healthComponent.health < hp, "the slide did not strike");
    }

    // Job 11
    [Fact]
    public void PepsiMachineAimsCancelsConfirmsFallsDamagesAndDropsHealingCans()
    {
        p.Fizz.Add(10f);
        p.Input.aimDirection = new Vector3(0f, -0.2f, 1f);
        var beetle = p.Beetle(new Vector3(0f, 0f, 8f));
        p.Tap(ref p.Input.skill4);
        Assert.IsType<States.PepsiMachineAim>(p.Weapon.state);
        // Secondary cancels the aim, and the 10 stacks must stay, so aiming alone costs no Fizz.
        p.Tap(ref p.Input.skill2);                     // cancel
        p.Run(0.1f);
        Assert.IsNotType<States.PepsiMachineAim>(p.Weapon.state);
        Assert.Equal(10, p.Fizz.Stacks);
        p.Run(0.5f);

        p.Tap(ref p.Input.skill4);
        p.Run(0.1f);
        p.Tap(ref p.Input.skill1);                     // confirm
        Assert.IsType<States.PepsiMachine>(p.Weapon.state);
        // Confirming spends all the Fizz at once.
        Assert.Equal(0, p.Fizz.Stacks);
        Play.Until(() => GameObject.Find("PepsiRing"), 0.8f);
        var ring = GameObject.Find("PepsiRing").GetComponent<LineRenderer>();
        // Every ring point must match the first point's height to 0.001, so the ring lies flat.
        Assert.All(Enumerable.Range(0, ring.positionCount).Select(ring.GetPosition), pt => Assert.Equal(ring.GetPosition(0).y, pt.y, 3));
        p.Run(0.8f);
        var drop = UObject.FindObjectOfType<PepsiMachineDrop>();
        Assert.NotNull(drop);
        float hp = beetle ? beetle.healthComponent.health : 0f;
        p.Run(1.5f);
        Assert.True(!beetle || !beetle.healthComponent.alive || beetle.healthComponent.health < hp, "the machine did no damage");
        var cans = UObject.FindObjectsOfType<PepsiPickup>().Where(c => !c.barrier).ToList();
        // Only non-barrier pickups count. They come in pairs, CanPairs(10) pairs for the 10 Fizz
        // spent.
        Assert.Equal(StaticValues.CanPairs(10) * 2, cans.Count);

        // Health is set to half so the healing from a can can be measured.
        p.Body.healthComponent.Networkhealth = p.Body.healthComponent.fullHealth * 0.5f;
        p.Run(0.3f);
        float h1 = p.Body.healthComponent.health;
        TeleportHelper.TeleportBody(p.Body, cans[0].transform.position);
        p.Run(0.3f);
        // Touching one can removes exactly that can.
        Assert.Equal(cans.Count - 1, UObject.FindObjectsOfType<PepsiPickup>().Length);
        // A can heals 6% of full health, with 1 point of slack.
        Assert.InRange(p.Body.healthComponent.health - h1, 0.06f * p.Body.healthComponent.fullHealth, 0.06f * p.Body.healthComponent.fullHealth + 1f);
    }

    // Job 28
    [Fact]
    public void FizzCommandSetsFizzForTheHostsOwnPlayerOnly()
    {
        // Only a command sent by the player's own user changes Fizz. A null sender leaves it at 7,
        // and 99 is clamped to the 15 maximum.
        Play.Cmd(p.User, "pepsiman_fizz 7");
        Assert.Equal(7, p.Fizz.Stacks);
        Play.Cmd(null, "pepsiman_fizz 2");
        Assert.Equal(7, p.Fizz.Stacks);
        Play.Cmd(p.User, "pepsiman_fizz 99");
        Assert.Equal(15, p.Fizz.Stacks);
    }

    // Job 6, the branches: the pause near pickers, Movement/AutoRun off, the jump event.
    [Fact]
    public void AutoRunPausesNearAnAvailablePickerOnly()
    {
        // A bare picker component on a new object, placed 5 m ahead on the next line.
        var picker = new GameObject("Picker").AddComponent<PickupPickerController>();
        try
        {
            picker.transform.position = new Vector3(0f, 1f, 5f);
            p.Run(0.5f);
            PepsimanPlugin.AutoRun = true;
            p.Run(0.5f);
            // An available picker 5 m ahead holds him near the start.
            Assert.True(p.Body.footPosition.z < 0.3f, "ran past an open picker: " + p.Body.footPosition);
            picker.available = false;
            p.Run(0.5f);
            Assert.True(p.Body.footPosition.z > 1f, "stopped at a closed picker: " + p.Body.footPosition);
            picker.available = true;
            // Moved 19.5 m ahead of his feet. At that distance he must keep running, more than 2 m
            // in 0.5 s.
            picker.transform.position = p.Body.footPosition + new Vector3(0f, 1f, 12f + 7.5f);
            float z = p.Body.footPosition.z;
            p.Run(0.5f);
            Assert.True(p.Body.footPosition.z - z > 2f, "stopped 7.5 m before a picker");
        }
        finally { UObject.Destroy(picker.gameObject); }
    }

    [Fact]
    public void WithAutoRunOffHeStandsAndAJumpRaisesTheJumpedEvent()
    {
        PepsimanPlugin.AutoRun = false;                // what Movement/AutoRun = false sets at Awake
        p.Run(0.5f);
        Assert.True(Flat(p.Body.footPosition) < 0.1f, "moved " + p.Body.footPosition);
        int jumps = 0;
        // Counts only this body's jumps. The handler is removed in finally so it never outlives
        // the test.
        Action<CharacterBody> count = b => { if (b == p.Body) jumps++; };
        AltEvents.Jumped += count;
        try { p.Tap(ref p.Input.jump); p.Run(0.2f); }
        finally { AltEvents.Jumped -= count; }
        Assert.Equal(1, jumps);
        // After 0.2 s his feet are over 0.5 m up, so the jump left the ground.
        Assert.True(p.Body.footPosition.y > 0.5f);
    }
}
