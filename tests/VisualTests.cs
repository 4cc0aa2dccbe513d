namespace PepsimanMod.Tests;

// Jobs 30, 3, 34, 35: the model and skins from the placeholder asset bundle, SelfCheck, SkinTest, HeightProbe.
public class VisualTests
{
    [Fact]
    public void ModelIsScaledToTheClampedHeightAndCarriesTheSkins()
    {
        var g = new Game();
        g.Config("Body", "Height", "5");
        string log = g.Run();
        Assert.Contains("[Pepsiman] body scaled x1.79 (height 3.40 m", log);
        Assert.Contains("body skins: skinPepsimanDefault, skinPepsimanOriginal, skinPepsimanDrPepper, skinPepsimanCocaCola", log);
        Assert.Contains("display skins: skinPepsimanDefaultDisplay, skinPepsimanOriginalDisplay, skinPepsimanDrPepperDisplay, skinPepsimanCocaColaDisplay", log);
    }

    [Fact]
    public void SelfCheckPassesWithTheBundle() => Assert.Contains("[SelfCheck] ALL PASSED", new Game().Run());

    [Fact]
    public void SkinTestCyclesTheSkinsOnTheDisplayAndTheBody()
    {
        var g = new Game();
        File.WriteAllText(Path.Combine(g.Dir, "skintest.flag"), "");
        string log = g.Run();
        Assert.Contains("[SkinTest] lobby: 4 skins", log);
        Assert.Contains("lobby skin 3 (skinPepsimanCocaColaDisplay, applied index 3):\n    PepsimanSuit enabled=True mat=matPepsimanCocaColaDisplaySuit", log);
        Assert.Contains("body skin index at spawn (loadout asked for 3): 3", log);
        Assert.Contains("body skin 2 (skinPepsimanDrPepper, applied index 2):\n    PepsimanSuit enabled=True mat=matPepsimanDrPepperSuit", log);
        Assert.Contains("[SkinTest] done", log);
        Assert.DoesNotContain("FAIL", log);
        Assert.True(File.Exists(Path.Combine(g.Dir, "shots", "skin_body_3.png")));
    }

    [Fact]
    public void HeightProbeMeasuresEachDisplay()
    {
        var g = new Game();
        File.WriteAllText(Path.Combine(g.Dir, "heightprobe.flag"), "");
        string log = g.Run();
        Assert.Contains("[HeightProbe] CommandoDisplay height=1.82", log);
        Assert.Contains("[HeightProbe] PepsimanDisplay height=2.60", log);
        Assert.Contains("[HeightProbe] done", log);
    }
}
