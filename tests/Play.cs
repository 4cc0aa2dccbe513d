using PepsimanMod.Components;
using RoR2;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace PepsimanMod.Tests;

// One game in the test process, booted once: the chainloader loads the mod from a plugin folder
// (Dev/DevMode on), the game loads, a run starts from the console as a player picking Pepsiman in
// the lobby would, and the body comes out of its pod. Tests drive that body through its input bank.
public sealed class Play
{
    public CharacterBody Body => User.GetCurrentBody();   // each stage spawns the player anew
    public readonly NetworkUser User;
    public readonly string PodName;       // the vehicle the body arrived in
    public readonly float EjectedAfter;   // seconds from spawn until the pod let the body out by itself

    public Play()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pepsiman-play-" + Guid.NewGuid().ToString("N"));
        string bin = AppContext.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        // The assemblies the test process already loaded: the chainloader reuses them from these copies.
        foreach (var a in new[] { typeof(PepsimanPlugin).Assembly, typeof(RoR2Application).Assembly })
            File.Copy(a.Location, Path.Combine(dir, Path.GetFileName(a.Location)));
        foreach (string sub in new[] { "Sounds", "AssetBundles" })
            foreach (var f in Directory.Exists(Path.Combine(bin, sub)) ? Directory.GetFiles(Path.Combine(bin, sub), "*", SearchOption.AllDirectories) : new string[0])
            {
                string to = Path.Combine(dir, Path.GetRelativePath(bin, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        File.WriteAllText(Path.Combine(dir, "config", PepsimanPlugin.MODUID + ".cfg"), "[Dev]\nDevMode = true\n");

        BepInEx.Bootstrap.Chainloader.Start(dir, Path.Combine(dir, "config"));
        new GameObject("RoR2Application").AddComponent<RoR2Application>();
        Until(() => RoR2.Console.instance != null, 10);

        Cmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
        Until(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0, 5);
        User = NetworkUser.readOnlyLocalPlayersList[0];
        User.CmdSetBodyPreference(BodyCatalog.FindBodyIndex("PepsimanBody"));
        StandIn.Engine.Run(0.5f);
        Cmd(null, "pregame_start_run");
        Until(() => User.GetCurrentBody(), 10);
        PodName = Body.currentVehicle ? Body.currentVehicle.gameObject.name : null;
        float spawned = Time.time;
        Until(() => !Body.currentVehicle && Body.characterMotor.isGrounded, 15);
        EjectedAfter = Time.time - spawned;
    }

    public static void Cmd(NetworkUser sender, string line) => RoR2.Console.instance.SubmitCmd(sender, line);

    public static void Until(Func<bool> done, float seconds)
    {
        for (float t = 0f; !done(); t += Time.fixedDeltaTime)
        {
            if (t > seconds) throw new TimeoutException("gave up waiting " + seconds + " s");
            StandIn.Engine.Frame();
        }
    }

    public void Run(float seconds) => StandIn.Engine.Run(seconds);

    public FizzTracker Fizz => Body.GetComponent<FizzTracker>();
    public InputBankTest Input => Body.inputBank;
    public EntityStateMachine Weapon => EntityStateMachine.FindByCustomName(Body.gameObject, "Weapon");

    /// <summary>A fresh start for each test: no enemies, no projectiles or machines, idle at the origin facing +z,
    /// auto-run off, no input, no Fizz, full health, skills ready, default switches.</summary>
    public void Reset()
    {
        foreach (var m in CharacterMaster.readOnlyInstancesList.ToList())
            if (m.teamIndex != TeamIndex.Player) { var b = m.GetBody(); if (b) UObject.Destroy(b.gameObject); UObject.Destroy(m.gameObject); }
        foreach (var p in UObject.FindObjectsOfType<RoR2.Projectile.ProjectileController>()) UObject.Destroy(p.gameObject);
        foreach (var p in UObject.FindObjectsOfType<PepsiPickup>()) UObject.Destroy(p.gameObject);
        foreach (var m in UObject.FindObjectsOfType<PepsiMachineDrop>()) UObject.Destroy(m.gameObject);
        PepsimanPlugin.AutoRun = false;   // stands where put; the auto-run tests switch it on
        PepsimanPlugin.FizzDecay = false;
        var input = Input;
        input.moveVector = Vector3.zero;
        input.skill1 = input.skill2 = input.skill3 = input.skill4 = input.jump = default;
        Weapon.SetNextStateToMain();
        Body.level = 1f;
        Body.healthComponent.godMode = false;
        Run(0.6f);
        TeleportHelper.TeleportBody(Body, Vector3.zero);
        Body.characterMotor.velocity = Vector3.zero;
        input.aimDirection = Vector3.forward;
        Fizz.ConsumeAll();
        Body.healthComponent.Networkhealth = Body.healthComponent.fullHealth;
        Body.healthComponent.Networkbarrier = 0f;
        foreach (var s in new[] { Body.skillLocator.primary, Body.skillLocator.secondary, Body.skillLocator.utility, Body.skillLocator.special })
            s.stock = s.maxStock;
        Run(0.5f);   // the picker cache and timed buffs run out
        TeleportHelper.TeleportBody(Body, Vector3.zero);
        Body.characterMotor.velocity = Vector3.zero;
    }

    /// <summary>A beetle (AI off) with its feet at the spot, spawned through the game's spawn card as the mod's AutoTest does.</summary>
    public CharacterBody Beetle(Vector3 foot, string card = "cscBeetle")
    {
        GameObject spawned = null;
        var req = new DirectorSpawnRequest(LegacyResourcesAPI.Load<CharacterSpawnCard>("SpawnCards/CharacterSpawnCards/" + card),
            new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = foot }, RoR2Application.rng);
        req.teamIndexOverride = TeamIndex.Monster;
        req.onSpawnedServer = r => spawned = r.spawnedInstance;
        DirectorCore.instance.TrySpawnObject(req);
        var master = spawned.GetComponent<CharacterMaster>();
        Until(() => master.GetBody(), 2);
        var ai = master.GetComponent<RoR2.CharacterAI.BaseAI>();
        if (ai) ai.enabled = false;
        var body = master.GetBody();
        body.baseMaxHealth = 1e4f;   // lives through every hit, so each shows as lost health
        Run(0.1f);
        TeleportHelper.TeleportBody(body, foot);
        return body;
    }

    /// <summary>Presses a button for one fixed step and lets it go, as a tap on the key.</summary>
    public void Tap(ref InputBankTest.ButtonState button)
    {
        button.PushState(true);
        StandIn.Engine.Frame();
        button.PushState(true);
        StandIn.Engine.Frame();
        button.PushState(false);
    }
}

[CollectionDefinition("play", DisableParallelization = true)]
public class PlayCollection : ICollectionFixture<Play> { }
