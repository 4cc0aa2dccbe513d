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
    public KitTests(Play play) { p = play; p.Reset(); }

    static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

    // Job 5
    [Fact]
    public void TheRunStartsAsPepsimanInTheVendingMachinePodWhichLetsHimOut()
    {
        Assert.StartsWith("PepsimanBody", p.Body.name);
        Assert.StartsWith("PepsiMachinePod", p.PodName);
        Assert.InRange(p.EjectedAfter, 1f, 8f);
    }

    // Job 6
    [Fact]
    public void AutoRunFollowsTheAimSteersSidewaysAndIgnoresBack()
    {
        Vector3 start = p.Body.footPosition;
        p.Run(0.5f);
        Vector3 d = p.Body.footPosition - start;
        var bodyM = EntityStateMachine.FindByCustomName(p.Body.gameObject, "Body");
        Assert.True(d.z > 2f && Mathf.Abs(d.x) < 0.1f, "no input: " + d + " state " + bodyM.state + " md " + p.Body.characterMotor.moveDirection + " v " + p.Body.characterMotor.velocity + " g " + p.Body.characterMotor.isGrounded + " en " + p.Body.characterMotor.enabled + " veh " + (bool)p.Body.currentVehicle+ " speed " + p.Body.moveSpeed);
        Assert.True(p.Body.isSprinting);

        p.Input.moveVector = Vector3.right;          // D
        start = p.Body.footPosition;
        p.Run(0.5f);
        d = p.Body.footPosition - start;
        Assert.True(d.x > 1f && d.z > 1f, "D: " + d);

        p.Input.moveVector = Vector3.back;           // S
        start = p.Body.footPosition;
        p.Run(0.5f);
        d = p.Body.footPosition - start;
        Assert.True(d.z > 2f && Mathf.Abs(d.x) < 0.1f, "S: " + d);
    }
}
