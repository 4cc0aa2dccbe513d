/*
 * Starts the example host once or twice per test, each time in a fresh folder copied by Game, and
 * checks what it printed. The checks cover the plugin loading and registering its body, survivor
 * and buff, and a second DLL copy being reported. They also cover the config file being written at
 * first start and read at the next, and typed console lines reaching the mod's commands. A new
 * Game per test keeps files and config apart.
 */
namespace PepsimanMod.Tests;

// Jobs 1, 2 and 4: the loader starts the plugin, the config file, the console commands (SelfCheck: VisualTests).
public class LoadTests
{
    [Fact]
    public void LoadsAndHandsItsContentToTheGame()
    {
        string log = new Game().Run();
        Assert.Contains("[Pepsiman] loaded", log);
        Assert.Contains("[SelfCheck] ok    BodyCatalog has PepsimanBody", log);
        Assert.Contains("[SelfCheck] ok    SurvivorCatalog has a SurvivorDef for it", log);
        Assert.Contains("[SelfCheck] ok    Buff Fizz in BuffCatalog", log);
        Assert.DoesNotContain("copies of PepsimanMod.dll", log);
    }

    [Fact]
    public void TwoCopiesOfTheDllLogTheDuplicateInstallError()
    {
        var game = new Game();
        Directory.CreateDirectory(Path.Combine(game.Dir, "older"));
        // A second copy in a subfolder, so the mod must report 2 loaded copies and its self-check
        // must fail.
        File.Copy(Path.Combine(game.Dir, "PepsimanMod.dll"), Path.Combine(game.Dir, "older", "PepsimanMod.dll"));
        string log = game.Run();
        Assert.Contains("[Pepsiman] 2 copies of PepsimanMod.dll are loaded!", log);
        Assert.Contains("[SelfCheck] FAIL  exactly one PepsimanMod.dll loaded (found 2)", log);
    }

    [Fact]
    public void ConfigIsWrittenAtFirstStartAndReadAtTheNext()
    {
        var game = new Game();
        // The first run prints the default False and writes the config file. Config then edits it
        // as a player would, and the second run must print True.
        Assert.Contains("ForceUnlockAll=False", game.Run());
        string cfg = File.ReadAllText(Path.Combine(game.Dir, "config", "com.garverel.pepsiman.cfg"));
        foreach (string entry in new[] { "[Movement]", "AutoRun = true", "[Body]", "Height = 2.6", "[Parry]",
                     "Denylist = DelayBlast,Lunar,Vagrant,Grandparent,Titan,Meteor,Moon,Voidling,FallingStar", "[Unlocks]" })
            Assert.Contains(entry, cfg);

        game.Config("Unlocks", "ForceUnlockAll", "true");
        Assert.Contains("ForceUnlockAll=True", game.Run());
    }

    [Fact]
    public void TypedCommandsReachTheModsConsoleCommands()
    {
        // Each argument is one line of standard input for the host's console.
        string log = new Game().Run("pepsiman_fizz 5", "pepsiman_debug 0");
        Assert.Contains("[Pepsiman] registered 5 console commands", log);
        Assert.Contains("[Pepsiman] debug logging off", log);
        Assert.DoesNotContain("Exception", log);
    }
}
