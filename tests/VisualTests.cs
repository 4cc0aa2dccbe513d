/*
 * Checks the mod's visuals in two ways. VisualTests starts a fresh Game per test, sets a config
 * value or flags, runs it, and asserts on the returned log text and on screenshots under its
 * directory. BodyVisualTests drives one shared in-process Play fixture, resets it for each test,
 * and steps time to check the body's blend shape, light and animator state.
 */
using PepsimanMod.Components;
using PepsimanMod.Modules;

namespace PepsimanMod.Tests;

// Jobs 30, 3, 33, 34, 35: the model and skins from the placeholder asset bundle, SelfCheck, SkinTest, HeightProbe.
public class VisualTests
{
    [Fact]
    public void ModelIsScaledToTheClampedHeightAndCarriesTheSkins()
    {
        var g = new Game();
        // A requested height of 5 is expected to come out as 3.40 m in the log below, so the
        // configured height is clamped before scaling.
        g.Config("Body", "Height", "5");
        string log = g.Run();
        Assert.Contains("[Pepsiman] body scaled x1.79 (height 3.40 m, capsule +1.44)", log);
        // The capsule keeps its bottom, grows with the model, and its radius by the square root.
        Assert.Contains("[Heights] PepsimanBody capsule h=3.26 r=0.67 center.y=0.72 modelBoundsH~3.40", log);
        // Item displays re-expressed on the rig's own bones, the sides as the rig has them.
        Assert.Contains("item displays: 23 anchors, 4 rules re-expressed, 0 left on other anchors (), sides as authored", log);
        // The names in parentheses are the entries that lack a display rule.
        Assert.Contains("item displays: 1 items and 1 equipment without a display (Behemoth,Meteor)", log);
        Assert.Contains("body skins: skinPepsimanDefault, skinPepsimanOriginal, skinPepsimanDrPepper, skinPepsimanCocaCola", log);
        Assert.Contains("display skins: skinPepsimanDefaultDisplay, skinPepsimanOriginalDisplay, skinPepsimanDrPepperDisplay, skinPepsimanCocaColaDisplay", log);
    }

    [Fact]
    public void SelfCheckPassesWithTheBundle() => Assert.Contains("[SelfCheck] ALL PASSED", new Game().Run());

    [Fact]
    public void SkinTestCyclesTheSkinsOnTheDisplayAndTheBody()
    {
        var g = new Game();
        g.Flag("skintest");
        string log = g.Run();
        Assert.Contains("[SkinTest] lobby: 4 skins", log);
        Assert.Contains("lobby skin 3 (skinPepsimanCocaColaDisplay, applied index 3):\n    PepsimanSuit enabled=True mat=matPepsimanCocaColaDisplaySuit", log);
        Assert.Contains("body skin index at spawn (loadout asked for 3): 3", log);
        Assert.Contains("body skin 2 (skinPepsimanDrPepper, applied index 2):\n    PepsimanSuit enabled=True mat=matPepsimanDrPepperSuit", log);
        Assert.Contains("[SkinTest] done", log);
        Assert.DoesNotContain("FAIL", log);
        // A file for body skin 3 is expected under the run's shots folder, so the skin test saves
        // a screenshot per skin.
        Assert.True(File.Exists(Path.Combine(g.Dir, "shots", "skin_body_3.png")));
    }

    [Fact]
    public void HeightProbeMeasuresEachDisplay()
    {
        var g = new Game();
        g.Flag("heightprobe");
        string log = g.Run();
        Assert.Contains("[HeightProbe] CommandoDisplay height=1.82", log);
        Assert.Contains("[HeightProbe] PepsimanDisplay height=2.60", log);
        Assert.Contains("[HeightProbe] done", log);
    }

    // Job 33: PlayTest drives a run to its end; with podonly.flag only the pod round, which shows the
    // machine seated on the ground and opening on release.
    [Fact]
    public void PlayTestRunsToItsEndAndThePodOpensOnTheGround()
    {
        var g = new Game();
        g.Flag("playtest");
        string log = g.Run();
        Assert.Contains("[PlayTest] DONE", log);
        Assert.DoesNotContain("FAIL", log);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(g.Dir, "shots"), "pt_*.png"));

        // The podonly flag is set on the same Game before the second Run, and this run is checked
        // for the pod round's own log lines.
        g.Flag("podonly");
        log = g.Run();
        Assert.Contains("[PlayTest] pod only: done", log);
        Assert.Contains("gap 0.000, seat-above-ground 1.03, offset 0.00, released True", log);
    }
}

// Job 30 in the test process: what the body shows follows its state.
[Collection("play")]
public class BodyVisualTests
{
    /// <summary>
    /// The fixture is shared by every test in the play collection, and xUnit runs those tests one
    /// at a time.
    /// </summary>
    readonly Play p;
    /// <summary>
    /// Reset runs before each test so that fizz, buffs and motion left by an earlier test do not
    /// change these expectations.
    /// </summary>
    public BodyVisualTests(Play play) { p = play; p.Reset(); }

    [Fact]
    public void MuscleFollowsFizzAndTheArmorLightShinesOnlyWhileArmored()
    {
        // Passing true also searches inactive children, so the mesh is found even when it is
        // hidden.
        var muscle = p.Body.GetComponentInChildren<FizzMuscle>(true).GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>(true);
        int shape = muscle.sharedMesh.GetBlendShapeIndex("Muscle");
        var light = p.Body.transform.Find("PepsimanArmorLight").GetComponent<UnityEngine.Light>();
        Assert.NotNull(p.Body.GetComponentInChildren<PepsimanChain>(true));

        p.Fizz.Add(6f);
        p.Run(0.5f);
        // With 6 fizz added, the expected Muscle weight is 100 × 6 / 15 = 40, compared to one
        // decimal place.
        Assert.Equal(100f * 6 / 15, muscle.GetBlendShapeWeight(shape), 1);
        Assert.False(light.enabled);

        // The buff lasts 0.5 s. After 0.2 s it is still active, and after a further 0.5 s (0.7 s
        // in total) it has expired, so the light must be off again.
        p.Body.AddTimedBuff(Buffs.armored, 0.5f);
        p.Run(0.2f);
        Assert.True(light.enabled && light.intensity >= 3.5f);
        p.Run(0.5f);
        Assert.False(light.enabled);
    }

    [Fact]
    public void RunningSidewaysPlaysTheStrafeClipOfThatSide()
    {
        var anim = p.Body.GetComponentInChildren<PepsimanAnimator>().GetComponent<UnityEngine.Animator>();
        foreach (var (side, clip) in new[] { (UnityEngine.Vector3.right, "SprintStrafeR"), (UnityEngine.Vector3.left, "SprintStrafeL") })
        {
            // Sideways velocity is held for ten frames so the animator can settle into the strafe
            // state before it is read. The clip name is passed as the failure message.
            for (int i = 0; i < 10; i++) { p.Body.characterMotor.velocity = side * 11f; StandIn.Engine.Frame(); }
            Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName(clip), clip);
        }
    }
}
