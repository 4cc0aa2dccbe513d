using PepsimanMod.Components;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Tests;

// Job 27 in the test process: the achievements earned in a run (the ending ones by winning it on Monsoon),
// then the trackers' rules (goal and owner, per-life and per-stage resets, the body requirement).
[Collection("play")]
public class AchievementTests
{
    readonly Play p;
    public AchievementTests(Play play) { p = play; }

    UserProfile Profile => p.User.GetUserProfile();
    CharacterBody Current => p.User.GetCurrentBody();
    bool Earned(string id) => Profile.HasAchievement(id);

    // The next stage, as the teleporter sends the run there; the player comes back in a fresh body.
    void NextStage()
    {
        Run.instance.AdvanceStage();
        p.Run(0.3f);
    }

    // A new life on the next stage: the trackers start again, whatever earlier tests counted.
    void FreshLife()
    {
        Current.healthComponent.Suicide();
        p.Run(0.1f);
        NextStage();
    }

    // Job 27: reach the fourth stage and win on Monsoon as Pepsiman -> four achievements and their unlocks.
    [Fact]
    public void WinningTheRunOnMonsoonEarnsTheEndingAchievementsAndTheirUnlocks()
    {
        string[] ids = { "PepsimanPepsiRush", "PepsimanPepsiTruck", "PepsimanClearGameMonsoon", "PepsimanShoulderCharge" };
        Assert.All(ids[..3], id => Assert.False(Earned(id), id));   // the fourth stage may be reached by other tests already
        Run.instance.selectedDifficulty = DifficultyIndex.Hard;   // Monsoon
        int stages = 0;
        while (!Run.instance.isGameOverServer)
        {
            Stage stage = Stage.instance;
            TeleporterInteraction tp = TeleporterInteraction.instance;
            tp.chargeDuration = 0.1f;
            tp.StartCharge();                                        // the player activates the teleporter
            Play.Until(() => Stage.instance != stage || Run.instance.isGameOverServer, 5);
            Assert.True(++stages <= 5, "the run never ends");
        }
        p.Run(0.1f);
        Assert.All(ids, id => Assert.True(Earned(id), id));
        foreach (string unlock in new[] { "Skills.Pepsiman.ShoulderCharge", "Skills.Pepsiman.PepsiRush", "Skills.Pepsiman.PepsiTruck", "Skins.Pepsiman.Original" })
            Assert.True(Profile.HasUnlockable(unlock), unlock);
    }

    // Job 27, the other skill achievements, each earned in one life by doing what it asks, then its unlock granted.
    [Fact]
    public void EachSkillAchievementIsEarnedInPlayByItsOwnCondition()
    {
        FreshLife();
        p.Reset();
        CharacterBody Foe(float x, float z, float hp = 1e4f)
        {
            var b = p.Beetle(new Vector3(x, 0f, z));
            b.baseMaxHealth = hp; b.RecalculateStats(); b.healthComponent.Networkhealth = hp;
            return b;
        }
        void Jumps(int n) { for (int i = 0; i < n; i++) { p.Tap(ref p.Input.jump); Play.Until(() => Current.characterMotor.isGrounded, 3); } }
        Jumps(30);
        FreshLife();
        p.Reset();
        Jumps(20);
        Assert.False(Earned("PepsimanHurdler"), "jumps of an earlier life counted");
        Jumps(30);                            // 50 in this life: Hurdler
        p.Fizz.Add(15f);                                                                       // FizzShake
        foreach (float x in new[] { -1f, -0.5f, 0f, 0.5f, 1f }) Foe(x, 1.5f, 10f);
        p.Tap(ref p.Input.jump);
        p.Run(0.1f);
        p.Tap(ref p.Input.skill2);            // an uppercut in the air fells five: Roundhouse, SlamDunk
        p.Run(1.5f);

        p.Reset();
        foreach (float z in new[] { 2f, 3.5f, 5f, 6.5f, 8f }) Foe(0f, z);
        p.Tap(ref p.Input.skill3);            // a slide through five: Hurdle
        p.Run(1f);

        p.Reset();
        for (int i = 0; i < 8; i++) Foe(i - 3.5f, 8f, 10f);
        p.Input.aimDirection = new Vector3(0f, -0.2f, 1f);
        p.Tap(ref p.Input.skill4);
        p.Run(0.1f);
        p.Tap(ref p.Input.skill1);            // a machine lands on eight: Lob
        p.Run(2.5f);

        p.Reset();
        var far = Foe(0f, 12f);
        for (int i = 0; i < 10; i++)          // ten ranged hits during uppercuts, each sent back as a can: CanToss
        {
            p.Input.aimDirection = (far.corePosition - p.Input.aimOrigin).normalized;
            Current.skillLocator.secondary.stock = 2;
            p.Tap(ref p.Input.skill2);
            Current.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = far.gameObject, position = Current.corePosition });
            p.Run(1.5f);
            TeleportHelper.TeleportBody(Current, Vector3.zero);
        }
        for (float healed = 0f; healed < 1000f; healed += 0.06f * Current.healthComponent.fullHealth)
        {                                     // cans picked up until 1000 healed: DrinkBreak
            var can = UnityEngine.Object.Instantiate(Modules.Prefabs.healthCanPrefab, Current.corePosition, Quaternion.identity);
            can.GetComponent<PepsiPickup>().owner = Current;
            p.Run(0.1f);
        }
        foreach (string key in new[] { "Hurdler", "FizzShake", "Roundhouse", "SlamDunk", "Hurdle", "Lob", "CanToss", "DrinkBreak" })
        {
            Assert.True(Earned("Pepsiman" + key), key);
            Assert.True(Profile.HasUnlockable("Skills.Pepsiman." + key), key);
        }
    }

    // Collector: 25 cans by the player's own body; another body's cans don't count.
    [Fact]
    public void ACountedAchievementGrantsAtItsGoalForThePlayersOwnBodyOnly()
    {
        FreshLife();
        var beetle = p.Beetle(new Vector3(0f, 0f, 8f));
        for (int i = 0; i < 24; i++) AltEvents.RaiseCanCollected(Current);
        AltEvents.RaiseCanCollected(beetle);
        Assert.False(Earned("PepsimanCollector"));
        AltEvents.RaiseCanCollected(Current);
        Assert.True(Earned("PepsimanCollector"));
        Assert.True(Profile.HasUnlockable("Skills.Pepsiman.Collector"));
    }

    // TruckDodge: 10 armored hits in one life. A death starts the count again; another survivor's body
    // doesn't meet the requirement, so its hits don't count.
    [Fact]
    public void ALifeCountRestartsAfterDeathAndNeedsTheRequiredBody()
    {
        FreshLife();
        for (int i = 0; i < 9; i++) AltEvents.RaiseArmoredHit(Current);
        FreshLife();
        for (int i = 0; i < 9; i++) AltEvents.RaiseArmoredHit(Current);
        Assert.False(Earned("PepsimanTruckDodge"));

        BodyIndex pepsiman = p.User.bodyIndexPreference;
        p.User.CmdSetBodyPreference(BodyCatalog.FindBodyIndex("CommandoBody"));
        NextStage();
        AltEvents.RaiseArmoredHit(Current);
        Assert.False(Earned("PepsimanTruckDodge"));

        p.User.CmdSetBodyPreference(pepsiman);
        NextStage();
        for (int i = 0; i < 9; i++) AltEvents.RaiseArmoredHit(Current);
        Assert.False(Earned("PepsimanTruckDodge"));
        AltEvents.RaiseArmoredHit(Current);
        Assert.True(Earned("PepsimanTruckDodge"));
    }

    // Barricade: 3 distinct machines landed in a single stage; a repeat machine and last stage's don't count.
    [Fact]
    public void AStageCountRestartsEachStageAndCountsDistinctMachines()
    {
        FreshLife();
        AltEvents.RaiseMachineHit(Current, 1);
        AltEvents.RaiseMachineHit(Current, 2);
        NextStage();
        AltEvents.RaiseMachineHit(Current, 3);
        AltEvents.RaiseMachineHit(Current, 4);
        AltEvents.RaiseMachineHit(Current, 4);
        Assert.False(Earned("PepsimanBarricade"));
        AltEvents.RaiseMachineHit(Current, 5);
        Assert.True(Earned("PepsimanBarricade"));
    }
}

// Jobs 27 and 28 as a player starts the game: the locks and what lifts them, and pepsiman_unlock_all with its guard.
public class UnlockCommandTests
{
    [Fact]
    public void VariantsAndTheOriginalSkinAreLockedUntilForceUnlockAllOrDevMode()
    {
        string log = new Game().Run();
        Assert.Contains("(14 locked behind unlocks, ForceUnlockAll=False)", log);
        Assert.Contains("original skin unlock: Skins.Pepsiman.Original", log);
        foreach (string key in new[] { "ForceUnlockAll", "DevMode" })
        {
            var g = new Game();
            g.Config(key == "DevMode" ? "Dev" : "Unlocks", key, "true");
            log = g.Run();
            Assert.Contains("(0 locked behind unlocks, ForceUnlockAll=True)", log);
            Assert.Contains("original skin unlock: none", log);
        }
    }

    [Fact]
    public void UnlockAllGrantsEveryUnlockableOnceInDevModeOnly()
    {
        var g = new Game();
        Assert.Contains("[Pepsiman] enable Dev/DevMode in the config first", g.Run("pepsiman_unlock_all"));
        g.Config("Dev", "DevMode", "true");
        string log = g.Run("pepsiman_unlock_all", "pepsiman_unlock_all");
        Assert.Contains("[Pepsiman] granted 15 unlockables", log);
        Assert.Contains("[Pepsiman] granted 0 unlockables", log);
    }
}
