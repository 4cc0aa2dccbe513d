/*
 * Loads the Pepsiman survivor under BepInEx. Awake copies the config into static fields and sets
 * up tokens and buffs. Start builds prefabs, projectiles, skills, the survivor and the content
 * pack, then attaches game hooks and queues checks for when the game finishes loading. Two hooks
 * tie the Fizz buff to combat: stat recalculation turns Fizz stacks and the armored buff into move
 * speed and armor, and each server damage event rewards can-shot hits and costs a damaged Pepsiman
 * Fizz. The movement states read the static config fields.
 */
using BepInEx;
using BepInEx.Configuration;
using PepsimanMod.Modules;
using PepsimanMod.Components;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace PepsimanMod
{
    /// <summary>
    /// The network compatibility flag requires every player to have this mod at the same version.
    /// </summary>
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class PepsimanPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.garverel.pepsiman";
        public const string MODNAME = "Pepsiman";
        public const string MODVERSION = "1.1.1";

        /// <summary>
        /// Set first thing in Awake; Log goes through it, so logging works only after Awake has
        /// run.
        /// </summary>
        public static PepsimanPlugin instance;

        /// <summary>
        /// Overwritten in Awake from the Movement/PauseNearPickers setting; the initializer only
        /// holds until then.
        /// </summary>
        public static bool PauseNearPickers = true;

        public static ConfigEntry<bool> autoRunConfig;
        public static ConfigEntry<bool> freezeOnAttackConfig;
        public static ConfigEntry<bool> fizzDecayConfig;
        public static ConfigEntry<float> podLowerConfig;
        /// <summary>
        /// The plain fields hold config values copied once in Awake, so later changes to the config
        /// entries do not reach them.
        /// </summary>
        public static bool AutoRun = true;
        public static bool FizzDecay = false;
        public static float PodLowerBy = 0f;
        public static bool FreezeOnAttack = false;
        public static ConfigEntry<float> heightConfig;
        public static float ModelHeight = 2.6f;

        public static BepInEx.Logging.ManualLogSource Log => instance.Logger;

        public void Awake()
        {
            instance = this;

            autoRunConfig = Config.Bind("Movement", "AutoRun", true, "Pepsiman always runs forward (camera direction). A/D steer sideways, S is ignored.");
            freezeOnAttackConfig = Config.Bind("Movement", "FreezeOnAttack", false, "Stop moving while a melee attack or the Pepsi Machine is playing (lunges still move you).");
            heightConfig = Config.Bind("Body", "Height", 2.6f, "Pepsiman's height in metres. Loader is ~2.8, Captain ~2.4, Mercenary ~2.3, Commando ~2.0.");
            // Clamped to 1.4–3.4 m: a setting of 4 becomes 3.4, and a setting of 1 becomes 1.4.
            ModelHeight = Mathf.Clamp(heightConfig.Value, 1.4f, 3.4f);
            fizzDecayConfig = Config.Bind("Fizz", "DecayOverTime", false, "If true, Fizz also fades after a few seconds without landing a hit. Default off: Fizz is only lost when you take damage.");
            FizzDecay = fizzDecayConfig.Value;
            podLowerConfig = Config.Bind("Pod", "LowerBy", 0f, "Extra metres to lower the spawn vending machine into the ground (negative raises it). Use if it still floats or sinks.");
            // Kept within ±3 m, so an entry of -5 raises the pod by 3 m at most.
            PodLowerBy = Mathf.Clamp(podLowerConfig.Value, -3f, 3f);
            AutoRun = autoRunConfig.Value;
            PauseNearPickers = Config.Bind("Movement", "PauseNearPickers", true, "Stop the forced run while a Command cube / scrapper pickup panel is open or within 7 m, so you can stop and pick an item.").Value;
            FreezeOnAttack = freezeOnAttackConfig.Value;

            // Tokens and buffs are set up in Awake, ahead of everything Start builds.
            Tokens.Init();
            AltTokens.Init();
            Buffs.Init();
        }

        public void Update()
        {
            // Runs every frame, so a HUD created at any later point still gets a Fizz bar.
            FizzBar.EnsureOnAllHuds();
        }

        public void Start()
        {
            Unlocks.Init();
            Unlocks.Hook();

            // Prefabs.Init must come before Skills.Init, which takes Prefabs.bodyPrefab; the
            // content pack is initialized only after the survivor is registered.
            Prefabs.Init();
            CanProjectile.Init();
            AltProjectiles.Init();
            AltPrefabs.Init();

            Skills.Init(Prefabs.bodyPrefab);

            Survivors.Register();

            ContentPacks contentPacks = new ContentPacks();
            contentPacks.Initialize();

            Hook();
            AltHooks.Init();
            Sfx.Init();

            // Deferred: each handler runs when RoR2Application finishes loading, in the order
            // subscribed.
            RoR2Application.onLoad += SelfCheck.Run;
            RoR2Application.onLoad += AutoTest.Begin;
            RoR2Application.onLoad += AltTest.Begin;
            RoR2Application.onLoad += HeightProbe.Begin;

            Log.LogInfo("[Pepsiman] loaded");
        }

        private void Hook()
        {
            // raise every move-speed stack on Fizz
            R2API.RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            // The server-side damage event drives both Fizz gain from can hits and Fizz loss for a
            // damaged Pepsiman.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        /// <summary>
        /// Adds per-stack bonuses: 5 Fizz stacks give +0.135 move-speed multiplier and +7.5 armor,
        /// and the 15-stack cap gives +0.405 and +22.5. The armored buff adds a flat
        /// armorWindowBuff (200) on top, and AltHooks.Stats then adjusts the same args.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!sender) return;
            int stacks = sender.GetBuffCount(Buffs.fizz);
            if (stacks > 0)
            {
                args.moveSpeedMultAdd += stacks * 0.027f;
                args.armorAdd += stacks * 1.5f;
            }
            if (sender.HasBuff(Buffs.armored)) args.armorAdd += StaticValues.armorWindowBuff;
            AltHooks.Stats(sender, args);
        }

        // melee keeps its fizz on the component; the can bullet is its own buffed projectile
        private static void OnServerDamageDealt(DamageReport report)
        {
            // Hits that deal no damage are ignored, so they neither feed nor drain Fizz.
            if (report == null || report.damageDealt <= 0f || !report.victimBody) return;
            var inflictor = report.damageInfo != null ? report.damageInfo.inflictor : null;
            // A can projectile is recognised by its instance name starting with the prefab name,
            // which still matches after Unity appends "(Clone)". Its attacker gains canShotFizz
            // (2) stacks.
            if (inflictor && inflictor.name.StartsWith(CanProjectile.PrefabName) && report.attackerBody)
            {
                var f = report.attackerBody.GetComponent<FizzTracker>();
                if (f) f.Add(StaticValues.canShotFizz);
            }
            AltHooks.OnDamage(report);
            CanProjectile.TryCounter(report);
            // Only bodies carrying a FizzTracker lose Fizz; attacker-side handling is already done
            // by this point, so returning here skips nothing else.
            var fizz = report.victimBody.GetComponent<FizzTracker>();
            if (!fizz) return;
            // While armored, a hit costs exactly one stack instead of a third of the stock; the
            // two cases are exclusive.
            if (report.victimBody.HasBuff(Buffs.armored)) { fizz.LoseStacks(StaticValues.fizzLostOnArmoredHit); return; }
            fizz.LoseFraction(StaticValues.fizzLostOnHit);
        }
    }
}
