namespace PepsimanMod.Tests;

// Jobs 28 and 31 through the host process: console lines, config and flag files only.
public class RunTests
{
    // A run from the console, then the lines given, each after a second of frames (one blank line = one frame).
    static string[] InARun(params string[] lines) =>
        new[] { "transition_command \"gamemode ClassicRun; host 0;\"", "pregame_start_run" }
            .Concat(lines.SelectMany(l => Enumerable.Repeat("", 60).Append(l))).Concat(Enumerable.Repeat("", 30)).ToArray();

    // Job 28
    [Fact]
    public void ParryTestRunsForTheHostsPlayerOnlyWithDevMode()
    {
        var game = new Game();
        Assert.DoesNotContain("[ParryTest]", game.Run(InARun("pepsiman_parrytest")));
        game.Config("Dev", "DevMode", "true");
        Assert.Contains("[ParryTest] Sweep parried 1", game.Run(InARun("pepsiman_parrytest")));
        // Config: the denylist's fragments are trimmed, so " LemurianBigFireball" keeps that projectile from being parried.
        game.Config("Parry", "Denylist", "Lunar, LemurianBigFireball");
        string log = game.Run(InARun("pepsiman_parrytest"));
        Assert.Contains("[ParryTest] spawned Prefabs/Projectiles/LemurianBigFireball", log);
        Assert.Contains("[ParryTest] Sweep parried 0", log);
    }

    // Job 31
    [Fact]
    public void AutoTestDrivesARunToDoneWithoutFailAndQuits()
    {
        var game = new Game();
        game.Flag("autotest");
        string log = game.Run();
        Assert.Contains("[AutoTest] DONE", log);
        Assert.True(log.IndexOf("[AutoTest] quitting") > log.IndexOf("[AutoTest] DONE"), log);
        Assert.DoesNotContain("[AutoTest] FAIL", log);
        foreach (string shot in new[] { "0_pod", "1_lobby", "2_ingame", "3_uppercut", "4_machine" })
            Assert.True(File.Exists(Path.Combine(game.Dir, "shots", shot + ".png")), shot);
    }
}
