/*
 * Registers the mod with BepInEx, copies its config into static fields that the rest of the mod
 * reads, and wires the mod into the game. Awake binds and clamps each setting first, then
 * initializes the config-dependent modules. Start, which Unity runs after Awake, builds prefabs
 * and skills, registers the survivor and content, then hooks stat recalculation and server damage,
 * and queues several routines for when the game finishes loading. The damage hook gives Fizz to
 * whoever lands a can projectile and costs Fizz to any victim that carries a FizzTracker. Update
 * runs FizzBar.EnsureOnAllHuds every frame.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Utils;
using RoR2.Skills;

namespace PepsimanMod
{
    [BepInDependency(R2API.RecalculateStatsAPI.PluginGUID)]
    [BepInDependency(R2API.LanguageAPI.PluginGUID)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID)]
    [BepInDependency("com.DestroyedClone.AncientScepter", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class PepsimanPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.garverel.pepsiman";
        public const string MODNAME = "Pepsiman";
        public const string MODVERSION = "1.3.0";

        /// <summary>
        /// Set in Awake. Log reads instance.Logger, so using Log before Awake has run throws a
        /// NullReferenceException.
        /// </summary>
        public static PepsimanPlugin instance;
        public static BepInEx.Logging.ManualLogSource Log => instance.Logger;

        public static ConfigEntry<bool> autoRunConfig;
        public static ConfigEntry<bool> freezeOnAttackConfig;
        public static ConfigEntry<bool> fizzDecayConfig;
        public static ConfigEntry<float> podLowerConfig;
        public static ConfigEntry<float> heightConfig;

        /// <summary>
        /// These defaults hold until Awake overwrites them from config. They are copied from the
        /// entries once, so changing a config entry later does not change these fields.
        /// </summary>
        public static bool PauseNearPickers = true;
        public static bool AutoRun = true;
        public static bool FizzDecay = false;
        public static float PodLowerBy = 0f;
        public static bool FreezeOnAttack = false;
        public static float ModelHeight = 2.6f;
        public static float FizzLossCooldown = 0.5f;
        public static float FizzArmorPerLevel = 0.08f;
        public static float BarrierPerSecondCap = 0.15f;
        public static int MaxCarried = 12;
        public static float FlyerAssistRange = 15f;
        public static float FlyerReach = 2.5f;
        public static float ParryFizz = 0.5f;
        public static float ParryFizzCap = 2f;
        public static float ParryRadius = 2.7f;
        public static float ParryKickRadius = 3f;
        public static float ParryForward = 1.7f;
        /// <summary>
        /// This array also supplies the default config text at the Denylist binding, joined with
        /// commas.
        /// </summary>
        public static string[] ParryDenylist = new string[]
        {
            "DelayBlast", "Lunar", "Vagrant", "Grandparent", "Titan", "Meteor", "Moon", "Voidling", "FallingStar"
        };

        public void Awake()
        {
            instance = this;
            WarnIfDuplicateInstall();

            // Config.Bind returns the saved value when the entry exists; otherwise it writes the
            // given default and returns that.
            autoRunConfig = Config.Bind("Movement", "AutoRun", true,
                "Pepsiman always runs forward (camera direction). A/D steer sideways, S is ignored.");
            freezeOnAttackConfig = Config.Bind("Movement", "FreezeOnAttack", false,
                "Stop moving while a melee attack or the Pepsi Machine is playing.");
            heightConfig = Config.Bind("Body", "Height", 2.6f,
                "Pepsiman's height in metres. Loader is ~2.8, Captain ~2.4, Mercenary ~2.3, Commando ~2.0.");
            // Out-of-range heights are pulled into 1.4 to 3.4 m, so a saved 5 becomes 3.4.
            ModelHeight = UnityEngine.Mathf.Clamp(heightConfig.Value, 1.4f, 3.4f);
            fizzDecayConfig = Config.Bind("Fizz", "DecayOverTime", false,
                "If true, Fizz also fades after a few seconds without landing a hit. Default off: Fizz is only lost when you take damage.");
            FizzDecay = fizzDecayConfig.Value;
            podLowerConfig = Config.Bind("Pod", "LowerBy", 0f,
                "Extra metres to lower the spawn vending machine into the ground (negative raises it). Use if it still floats or sinks.");
            PodLowerBy = UnityEngine.Mathf.Clamp(podLowerConfig.Value, -3f, 3f);
            // A negative saved cooldown becomes 0.
            FizzLossCooldown = UnityEngine.Mathf.Max(0f, Config.Bind("Balance", "FizzLossCooldown", 0.5f,
                "Seconds between Fizz losses when you take hits. In a swarm only one hit per this interval costs Fizz.").Value);
            FizzArmorPerLevel = UnityEngine.Mathf.Max(0f, Config.Bind("Balance", "FizzArmorPerLevel", 0.08f,
                "Extra armor per Fizz stack for every character level above 1 (base is 2 per stack).").Value);
            // The floor of 0.01 keeps the barrier cap above zero even when config says 0.
            BarrierPerSecondCap = UnityEngine.Mathf.Max(0.01f, Config.Bind("Balance", "BarrierPerSecondCap", 0.15f,
                "Most barrier (as a fraction of max health) melee hits can grant per second.").Value);
            // An integer clamp: 0 becomes 1 and 100 becomes 64.
            MaxCarried = UnityEngine.Mathf.Clamp(Config.Bind("Balance", "MaxCarriedEnemies", 12,
                "Most enemies carried along by your hits at once (nearest first).").Value, 1, 64);

            FlyerAssistRange = UnityEngine.Mathf.Clamp(Config.Bind("Flyers", "AssistRange", 15f,
                "Uppercut and Slam Dunk reach for an airborne enemy within this many metres.").Value, 0f, 40f);
            FlyerReach = UnityEngine.Mathf.Clamp(Config.Bind("Flyers", "VerticalReach", 2.5f,
                "Extra metres your melee hit sphere may shift toward an airborne enemy just out of reach.").Value, 0f, 6f);

            ParryFizz = UnityEngine.Mathf.Max(0f, Config.Bind("Parry", "FizzPerProjectile", 0.5f,
                "Fizz gained per enemy projectile your primary swing destroys.").Value);
            ParryFizzCap = UnityEngine.Mathf.Max(0f, Config.Bind("Parry", "FizzCapPerSwing", 2f,
                "Most Fizz one swing can gain from parries.").Value);
            ParryRadius = UnityEngine.Mathf.Max(0.5f, Config.Bind("Parry", "Radius", 2.7f,
                "Parry sphere radius (metres) of the punches.").Value);
            ParryKickRadius = UnityEngine.Mathf.Max(0.5f, Config.Bind("Parry", "KickRadius", 3f,
                "Parry sphere radius (metres) of the kick.").Value);
            ParryForward = UnityEngine.Mathf.Max(0f, Config.Bind("Parry", "ForwardOffset", 1.7f,
                "How far in front of you the parry sphere is centred.").Value);
            // The saved text is split on commas and zero-length pieces are dropped, so
            // "Lunar,,Titan" gives two fragments.
            ParryDenylist = Config.Bind("Parry", "Denylist", string.Join(",", ParryDenylist),
                "Comma separated name fragments of projectiles that cannot be parried (bosses, lunar, delayed blasts...).")
                .Value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Trimming turns " Titan" into "Titan", so spaces after commas in the config are
            // harmless.
            for (int i = 0; i < ParryDenylist.Length; i++)
            {
                ParryDenylist[i] = ParryDenylist[i].Trim();
            }

            AutoRun = autoRunConfig.Value;
            PauseNearPickers = Config.Bind("Movement", "PauseNearPickers", true,
                "Stop the forced run while a Command cube / scrapper pickup panel is open or within 7 m, so you can stop and pick an item.").Value;
            FreezeOnAttack = freezeOnAttackConfig.Value;

            // These run in Awake, before any of the Start modules.
            Modules.ScepterValues.Bind(Config);
            Modules.Unlocks.BindConfig();
            Modules.Tokens.Init();
            Modules.AltTokens.Init();
            Modules.Buffs.Init();
        }

        // A second install folder loads the assembly twice, and skills and states then fail.
        private void WarnIfDuplicateInstall()
        {
            // Counts loaded assemblies whose simple name is PepsimanMod. With two or more it only
            // logs an error and loading goes on.
            int copies = 0;
            foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "PepsimanMod") copies++;
            }
            if (copies > 1)
            {
                Logger.LogError("[Pepsiman] " + copies + " copies of PepsimanMod.dll are loaded! Remove "
                    + "the older Pepsiman package from BepInEx/plugins, or skills and states will not work.");
            }
        }

        public void Update()
        {
            Components.FizzBar.EnsureOnAllHuds();
        }

        public void Start()
        {
            // Order matters here: Skills.Init receives Prefabs.bodyPrefab when that line runs, so
            // it gets whatever Prefabs.Init assigned earlier. The content pack and the hooks come
            // after all prefabs and skills exist.
            Modules.Unlocks.Init();
            Modules.Unlocks.Hook();
            Modules.Prefabs.Init();
            Modules.CanProjectile.Init();
            Modules.AltProjectiles.Init();
            Modules.AltPrefabs.Init();
            Modules.Scepter.BuildPrefabs();
            Modules.Skills.Init(Modules.Prefabs.bodyPrefab);
            Modules.Survivors.Register();
            new Modules.ContentPacks().Initialize();
            Hook();
            Modules.AltHooks.Init();
            Modules.Sfx.Init();
            // These handlers run once the game raises onLoad, which is later than Start.
            RoR2.RoR2Application.onLoad += Modules.Scepter.RegisterWithScepterMod;
            RoR2.RoR2Application.onLoad += Modules.SelfCheck.Run;
            RoR2.RoR2Application.onLoad += Modules.AutoTest.Begin;
            RoR2.RoR2Application.onLoad += Modules.AltTest.Begin;
            RoR2.RoR2Application.onLoad += Modules.HeightProbe.Begin;
            Log.LogInfo("[Pepsiman] loaded");
        }

        private void Hook()
        {
            R2API.RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            RoR2.GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        // Armor from Fizz stacks and from Arm Barrier; the remaining stat changes come from AltHooks.
        private static void OnGetStatCoefficients(RoR2.CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Unity's bool conversion also rejects a destroyed body.
            if (!sender) return;

            int fizz = sender.GetBuffCount(Modules.Buffs.fizz);
            if (fizz > 0)
            {
                // Armor per stack grows with level. At level 11 with the default 0.08 it is 2 +
                // 0.08 × 10 = 2.8, so 5 stacks give 14 armor.
                args.armorAdd += fizz * StaticValues.FizzArmorPerStack(sender.level);
            }
            // Flat 200 armor for as long as the armored buff lasts, on top of the Fizz armor.
            if (sender.HasBuff(Modules.Buffs.armored)) args.armorAdd += StaticValues.armorWindowBuff;   // Arm Barrier

            // The other stat changes are added after the armor above, on the same args.
            Modules.AltHooks.Stats(sender, args);
        }

        // Can hits give the thrower Fizz; any damage taken costs the victim's tracker Fizz.
        private static void OnServerDamageDealt(RoR2.DamageReport report)
        {
            // Hits with zero or negative damage, or with no victim body, neither grant nor cost
            // Fizz.
            if (report == null || report.damageDealt <= 0f) return;
            if (!report.victimBody) return;
            RoR2.CharacterBody attacker = report.attackerBody;
            UnityEngine.GameObject inflictor = report.damageInfo != null ? report.damageInfo.inflictor : null;
            // The prefix test matches the can prefab's name. Instantiated copies get "(Clone)"
            // added to their name by Unity, so an exact comparison would fail. Only an attacker
            // that has a FizzTracker gains the canShotFizz of 2.
            if (inflictor && attacker && attacker.TryGetComponent<Components.FizzTracker>(out Components.FizzTracker throwerTracker)
                && inflictor.name.StartsWith(Modules.CanProjectile.PrefabName, System.StringComparison.Ordinal))
            {
                throwerTracker.Add(StaticValues.canShotFizz);
            }

            // These two run for every qualifying hit, including hits on victims without a tracker,
            // because the early return comes after them.
            Modules.AltHooks.OnDamage(report);
            Modules.CanProjectile.TryCounter(report);

            if (!report.victimBody.TryGetComponent<Components.FizzTracker>(out Components.FizzTracker tracker))
            {
                return;
            }
            // The loss depends on whether the victim has the armored buff and on a scale from
            // AltHooks.
            tracker.TakeHit(report.victimBody.HasBuff(Modules.Buffs.armored),
                Modules.AltHooks.FizzLossScale(report.victimBody));
        }
    }
}
