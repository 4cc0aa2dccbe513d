/*
 * Builds and registers Pepsiman's unlockables and achievements, and defines the trackers that
 * grant them. BindConfig reads the config switches. Init then creates one UnlockableDef per entry,
 * with its language tokens. Hook adds any of the mod's achievement types the game has not
 * registered, and sets their icons once registration ends. For hands out a def by key, or null
 * when everything is force-unlocked. Each achievement class below names its unlockable with the
 * same id Init builds. Most pair with a server tracker that counts AltEvents or game-wide events
 * until a goal is reached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using PepsimanMod.Components;
using R2API;
using RoR2;
using RoR2.Achievements;
using RoR2.CharacterAI;
using RoR2BepInExPack.VanillaFixes;
using UnityEngine;

namespace PepsimanMod.Modules
{
    // Every Pepsiman alternate skill, passive and the OriginalSkin skin is
    // locked both by config (off by default) and by achievement. Each
    // achievement's required body is Pepsiman himself, so he can only meet
    // them while he is the character being played.
    public static class Unlocks
    {
        /// <summary>
        /// Set by BindConfig, and also true whenever DevMode is on. Init reads it when choosing
        /// OriginalSkinUnlockable, so BindConfig has to run first.
        /// </summary>
        public static bool ForceUnlockAll;
        public static bool DevMode;

        /// <summary>
        /// Read-only view of the defs Build adds, in definition order. It is empty until Init runs.
        /// </summary>
        public static IReadOnlyList<UnlockableDef> AllUnlockables => unlockableDefs;

        // Null when force-unlocked.
        public static UnlockableDef OriginalSkinUnlockable;

        /// <summary>
        /// Returns null when force-unlocked or when the key was never defined. Otherwise it returns
        /// the def built for that key; for example, after Init, "CanToss" yields the def named
        /// "Skills.Pepsiman.CanToss".
        /// </summary>
        public static UnlockableDef For(string key)
        {
            if (!ForceUnlockAll && entries.TryGetValue(key, out var e)) return e.def;
            return null;
        }

        /// <summary>
        /// Values are read once per call. DevMode is bound first so it can be ORed into
        /// ForceUnlockAll.
        /// </summary>
        public static void BindConfig()
        {
            var cfg = PepsimanPlugin.instance.Config;
            DevMode = cfg.Bind("Dev", "DevMode", false,
                    "Developer mode: unlocks every Pepsiman skill, passive, perk and skin regardless of progression, and enables the pepsiman_* console commands. Turn off for a normal progression.")
                .Value;
            ForceUnlockAll = cfg.Bind("Unlocks", "ForceUnlockAll", false,
                    "Unlock every Pepsiman alternate skill, passive and skin without earning them (for testing). Dev/DevMode does the same.")
                .Value || DevMode;
        }

        // Grants every unlockable to each local user's profile.
        public static int GrantAllToLocalUsers()
        {
            // Counts the unlock tokens actually added across all local users. Defs a profile
            // already holds are skipped, so a second call returns 0. For example, two profiles
            // missing all 15 defs give 30.
            int granted = 0;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user?.userProfile == null) continue;
                foreach (var def in unlockableDefs)
                {
                    if (def && !user.userProfile.HasUnlockable(def))
                    {
                        // The token is the def's cachedName, which Build sets to the entry's
                        // unlockable id.
                        user.userProfile.AddUnlockToken(def.cachedName);
                        granted++;
                    }
                }
            }
            return granted;
        }

        /// <summary>
        /// Ties a lookup key to its achievement id, unlockable id and display text. Build fills
        /// def.
        /// </summary>
        public sealed class Entry
        {
            public string key;            // lookup key (CanToss / OriginalSkin)
            public string achievementId;
            public string unlockableId;   // matches BaseAchievement.unlockableRewardIdentifier
            public string name;
            public string description;
            public UnlockableDef def;     // built in Init
        }

        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        /// <summary>
        /// Keyed by Entry.key; a second entry with the same key would replace the first here.
        /// </summary>
        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Definition order is used for each def's sortScore and for setting icons after
        /// registration.
        /// </summary>
        static readonly List<Entry> ordered = new List<Entry>();

        /// <summary>
        /// Defines 15 entries in total: 12 skills, 2 passives and the skin.
        /// </summary>
        public static void Init()
        {
            // Alternate skills.
            Define("CanToss", "Return to Sender", "As Pepsiman, hit 10 enemies with counter-shot Pepsi cans in one life.");
            Define("SlamDunk", "Alley-Oop", "As Pepsiman, defeat 5 enemies in a single stage while you are in the air.");
            Define("Roundhouse", "Full Combo", "As Pepsiman, hit 5 or more enemies with a single strike.");
            Define("ShoulderCharge", "Stage Runner", "As Pepsiman, reach the fourth stage.");
            Define("FizzShake", "Fully Carbonated", "As Pepsiman, build Fizz up to its maximum.");
            Define("Lob", "Vending Frenzy", "As Pepsiman, defeat 8 enemies with the Pepsi Machine in one life.");
            Define("Hurdle", "Low Rider", "As Pepsiman, hit 5 enemies with a single Slide.");
            Define("TruckDodge", "Close Call", "As Pepsiman, take 10 hits while your armor window is up in one life.");
            Define("DrinkBreak", "Hydrated", "As Pepsiman, heal 1000 health from Pepsi cans in one life.");
            Define("Barricade", "Machine Gun", "As Pepsiman, land 3 Pepsi Machines on enemies in a single stage.");
            Define("PepsiRush", "Pepsi Challenge", "As Pepsiman, beat the game or obliterate.");
            Define("PepsiTruck", "Delivery Day", "As Pepsiman, beat the game or obliterate on Monsoon or higher.");

            // Passives.
            Define("Collector", "Thirsty Work", "As Pepsiman, pick up 25 Pepsi cans in one life.");
            Define("Hurdler", "Over The Top", "As Pepsiman, jump 50 times in one life.");

            // Skin.
            var original = new Entry
            {
                key = "OriginalSkin",
                achievementId = "PepsimanClearGameMonsoon",
                unlockableId = "Skins.Pepsiman.Original",
                name = "Pepsiman: Mastery",
                description = "As Pepsiman, beat the game or obliterate on Monsoon or higher."
            };
            // The skin is built directly because its ids do not follow the "Pepsiman"+key and
            // "Skills.Pepsiman."+key pattern that Define uses.
            Build(original, "PEPSIMAN_SKIN_ORIGINAL_UNLOCK_NAME");
            // When force-unlocked, the skin def is still built and listed in unlockableDefs; only
            // this field is left null.
            OriginalSkinUnlockable = ForceUnlockAll ? null : original.def;
        }

        /// <summary>
        /// Derives the ids from the key. For example, "SlamDunk" becomes achievement
        /// "PepsimanSlamDunk", unlockable "Skills.Pepsiman.SlamDunk" and token
        /// "PEPSIMAN_UNLOCK_SLAMDUNK_NAME". These must match the RegisterAchievement attributes
        /// below.
        /// </summary>
        static void Define(string key, string name, string description)
        {
            Build(new Entry
            {
                key = key,
                achievementId = "Pepsiman" + key,
                unlockableId = "Skills.Pepsiman." + key,
                name = name,
                description = description
            }, "PEPSIMAN_UNLOCK_" + key.ToUpper() + "_NAME");
        }

        static void Build(Entry e, string unlockNameToken)
        {
            // Uses the same "ACHIEVEMENT_" + upper-case id scheme as AddMissing, so the
            // achievement finds the text registered here. For example, this gives
            // "ACHIEVEMENT_PEPSIMANCANTOSS_NAME".
            var nameToken = "ACHIEVEMENT_" + e.achievementId.ToUpper() + "_NAME";
            var descToken = "ACHIEVEMENT_" + e.achievementId.ToUpper() + "_DESCRIPTION";
            LanguageAPI.Add(nameToken, e.name);
            LanguageAPI.Add(descToken, e.description);
            LanguageAPI.Add(unlockNameToken, e.name);

            var def = ScriptableObject.CreateInstance<UnlockableDef>();
            def.cachedName = e.unlockableId;
            def.name = e.unlockableId;
            def.nameToken = unlockNameToken;
            // The lambdas look strings up each time they are called, so the text follows the
            // current language.
            def.getHowToUnlockString = () => Language.GetStringFormatted("UNLOCK_VIA_ACHIEVEMENT_FORMAT",
                Language.GetString(nameToken), Language.GetString(descToken));
            def.getUnlockedString = () => Language.GetStringFormatted("UNLOCKED_FORMAT",
                Language.GetString(nameToken), Language.GetString(descToken));
            // The first entry, CanToss, gets 100. The skin, built fifteenth, gets 114.
            def.sortScore = 100 + ordered.Count;
            def.achievementIcon = Art.MakeSprite(StaticValues.pepsiBlue, StaticValues.pepsiRed);

            e.def = def;
            unlockableDefs.Add(def);
            // Registers the def under its key; ordered is appended right after so the next entry's
            // sortScore is one higher.
            entries[e.key] = e;
            ordered.Add(e);
        }

        /// <summary>
        /// Scans this assembly for types carrying RegisterAchievementAttribute and builds an
        /// AchievementDef for each. It adds every new def to the identifier list, the def list and
        /// the map together, so all three stay in step.
        /// </summary>
        static void AddMissing(List<string> identifiers, Dictionary<string, AchievementDef> map, List<AchievementDef> defs)
        {
            int added = 0, skipped = 0;
            foreach (var type in typeof(Unlocks).Assembly.GetTypes())
            {
                var attr = (RegisterAchievementAttribute)Attribute.GetCustomAttribute(type, typeof(RegisterAchievementAttribute));
                if (attr == null) continue;
                // Skipping ids already in the map avoids Dictionary.Add throwing on a duplicate
                // key and keeps the game's own registration.
                if (map.ContainsKey(attr.identifier)) { skipped++; continue; }

                var upper = attr.identifier.ToUpper();
                var def = new AchievementDef
                {
                    identifier = attr.identifier,
                    unlockableRewardIdentifier = attr.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = attr.prerequisiteAchievementIdentifier,
                    nameToken = "ACHIEVEMENT_" + upper + "_NAME",
                    descriptionToken = "ACHIEVEMENT_" + upper + "_DESCRIPTION",
                    lunarCoinReward = attr.lunarCoinReward,
                    type = type,
                    serverTrackerType = attr.serverTrackerType
                };
                identifiers.Add(def.identifier);
                defs.Add(def);
                map.Add(def.identifier, def);
                added++;
            }
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] achievements: {skipped} registered by the game, {added} added by the mod");
        }

        /// <summary>
        /// Both handlers have to be attached before the achievement manager collects definitions
        /// and raises onAchievementsRegistered, or neither runs.
        /// </summary>
        public static void Hook()
        {
            // Adds the mod's achievements the game hasn't registered itself.
            SaferAchievementManager.OnCollectAchievementDefs += AddMissing;

            AchievementManager.onAchievementsRegistered += () =>
            {
                for (int i = 0; i < ordered.Count; i++)
                {
                    // Entries whose achievement was never registered return null and are skipped.
                    // Each registered one gets its own new sprite.
                    var def = AchievementManager.GetAchievementDef(ordered[i].achievementId);
                    if (def == null) continue;
                    def.SetAchievedIcon(Art.MakeSprite(StaticValues.pepsiBlue, StaticValues.pepsiRed));
                }
            };
        }
    }

    // Body requirement + server tracking shared by every Pepsiman achievement.
    public abstract class PepsimanAchievement : BaseAchievement
    {
        /// <summary>
        /// The required body is looked up by name in the body catalog.
        /// </summary>
        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// Server tracking is on only while the local user plays the required body. Tracking is
        /// switched on after the base call when the requirement is met, and off before it when the
        /// requirement breaks.
        /// </summary>
        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            SetServerTracked(true);
        }

        public override void OnBodyRequirementBroken()
        {
            SetServerTracked(false);
            base.OnBodyRequirementBroken();
        }
    }

    // Server-tracked achievement: counts a repeated Pepsiman event and grants
    // when a total is reached. Subscriptions are only live while installed.
    public abstract class PepsimanServerAchievement : BaseServerAchievement
    {
        /// <summary>
        /// Reset on every install, so progress does not carry between installs.
        /// </summary>
        protected int count;

        protected abstract void Subscribe();
        protected abstract void Unsubscribe();

        public override void OnInstall()
        {
            base.OnInstall();
            count = 0;
            Subscribe();
        }

        public override void OnUninstall()
        {
            Unsubscribe();
            base.OnUninstall();
        }

        /// <summary>
        /// Grant is followed by Unsubscribe so events after the goal no longer reach this tracker.
        /// For example, with goal 10, the tenth Add(1, 10) brings count to 10 and grants.
        /// </summary>
        protected void Add(int n, int goal)
        {
            count += n;
            if (count >= goal)
            {
                Grant();
                Unsubscribe();
            }
        }
    }

    // Grants once the owning body has hit a goal, counting one per qualifying
    // event for that body. Subclasses wire the event in/out.
    public abstract class OwnerCountServer : PepsimanServerAchievement
    {
        protected abstract int Goal { get; }
        protected abstract void Attach(Action<CharacterBody> handler, bool on);

        /// <summary>
        /// IsCurrentBody drops events raised for any other body, such as other players' Pepsimen.
        /// </summary>
        void OnOwner(CharacterBody b)
        {
            if (IsCurrentBody(b))
                Add(1, Goal);
        }

        /// <summary>
        /// Both calls build delegates from the same method on the same instance, so they compare
        /// equal and -= removes what += added.
        /// </summary>
        protected override void Subscribe() => Attach(OnOwner, true);
        protected override void Unsubscribe() => Attach(OnOwner, false);
    }

    // Counts every qualifying death. Subclasses decide what counts; Stage
    // achievements reset the count when a stage begins.
    public abstract class KillServer : PepsimanServerAchievement
    {
        /// <summary>
        /// onCharacterDeathGlobal fires for every death in the game, so each override must filter
        /// for its own kills.
        /// </summary>
        protected abstract void OnKill(DamageReport report);

        protected override void Subscribe()
        {
            GlobalEventManager.onCharacterDeathGlobal += OnKill;
            Stage.onServerStageBegin += ResetOnStage;
        }

        protected override void Unsubscribe()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnKill;
            Stage.onServerStageBegin -= ResetOnStage;
        }

        // Whether the stage kill count resets at the start of each stage.
        protected virtual bool PerStage => false;

        /// <summary>
        /// Only subclasses with PerStage true lose their count at stage start.
        /// </summary>
        private void ResetOnStage(Stage s)
        {
            if (PerStage)
                count = 0;
        }
    }

    [RegisterAchievement("PepsimanCanToss", "Skills.Pepsiman.CanToss", null, 0u,
        typeof(CanTossServer))]
    public class CanTossAchievement : PepsimanAchievement { }

    public class CanTossServer : OwnerCountServer
    {
        /// <summary>
        /// Ten counter-shot can hits by this tracker's body grant; the count only resets on
        /// install.
        /// </summary>
        protected override int Goal => 10;
        protected override void Attach(Action<CharacterBody> h, bool on)
        { if (on) AltEvents.CounterCanHit += h; else AltEvents.CounterCanHit -= h; }
    }

    [RegisterAchievement("PepsimanSlamDunk", "Skills.Pepsiman.SlamDunk", null, 0u,
        typeof(SlamDunkServer))]
    public class SlamDunkAchievement : PepsimanAchievement { }

    public class SlamDunkServer : KillServer
    {
        /// <summary>
        /// The kill count restarts each stage, so five airborne kills have to land within one
        /// stage.
        /// </summary>
        protected override bool PerStage => true;
        protected override void OnKill(DamageReport r)
        {
            if (!r.attackerBody || !IsCurrentBody(r.attackerBody))
                return;
            var motor = r.attackerBody.characterMotor;
            // Bodies without a character motor never count.
            if (motor && !motor.isGrounded)
                Add(1, 5);
        }
    }

    [RegisterAchievement("PepsimanRoundhouse", "Skills.Pepsiman.Roundhouse", null, 0u,
        typeof(RoundhouseServer))]
    public class RoundhouseAchievement : PepsimanAchievement { }

    // A single strike hitting 5 or more enemies.
    public class RoundhouseServer : PepsimanServerAchievement
    {
        void OnStrike(CharacterBody b, int n)
        {
            // A single strike event with n of 5 or more grants at once through Add(1, 1); for
            // example, n = 4 is ignored.
            if (n >= 5 && IsCurrentBody(b))
                Add(1, 1);
        }
        protected override void Subscribe() => AltEvents.Strike += OnStrike;
        protected override void Unsubscribe() => AltEvents.Strike -= OnStrike;
    }

    [RegisterAchievement("PepsimanShoulderCharge", "Skills.Pepsiman.ShoulderCharge", null, 0u,
        typeof(ShoulderChargeServer))]
    public class ShoulderChargeAchievement : PepsimanAchievement { }

    // Fourth stage of the current run.
    public class ShoulderChargeServer : PepsimanServerAchievement
    {
        void OnStage(Stage s)
        {
            var run = Run.instance;
            // A stageClearCount of 3 means three stages are cleared, so the stage that begins is
            // the fourth. A current body is also required.
            if (run && run.stageClearCount >= 3 && GetCurrentBody())
                Add(1, 1);
        }
        protected override void Subscribe() => Stage.onServerStageBegin += OnStage;
        protected override void Unsubscribe() => Stage.onServerStageBegin -= OnStage;
    }

    [RegisterAchievement("PepsimanFizzShake", "Skills.Pepsiman.FizzShake", null, 0u,
        typeof(FizzShakeServer))]
    public class FizzShakeAchievement : PepsimanAchievement { }

    public class FizzShakeServer : OwnerCountServer
    {
        /// <summary>
        /// The first FizzMaxed event for this body grants.
        /// </summary>
        protected override int Goal => 1;
        protected override void Attach(Action<CharacterBody> h, bool on)
        { if (on) AltEvents.FizzMaxed += h; else AltEvents.FizzMaxed -= h; }
    }

    [RegisterAchievement("PepsimanLob", "Skills.Pepsiman.Lob", null, 0u,
        typeof(LobServer))]
    public class LobAchievement : PepsimanAchievement { }

    public class LobServer : KillServer
    {
        protected override void OnKill(DamageReport r)
        {
            // A prefix match also accepts instantiated copies whose names carry a suffix.
            var inflictor = r.damageInfo?.inflictor;
            // Lob kills are not per stage, so eight machine kills count across stages until the
            // tracker is reinstalled.
            if (r.attackerBody && IsCurrentBody(r.attackerBody) && inflictor
                && inflictor.name.StartsWith("PepsiMachineProp"))
                Add(1, 8);
        }
    }

    [RegisterAchievement("PepsimanHurdle", "Skills.Pepsiman.Hurdle", null, 0u,
        typeof(HurdleServer))]
    public class HurdleAchievement : PepsimanAchievement { }

    // Hits 5 or more enemies with a single Slide.
    public class HurdleServer : PepsimanServerAchievement
    {
        void OnSlide(CharacterBody b, int n)
        {
            if (n >= 5 && IsCurrentBody(b))
                Add(1, 1);
        }
        protected override void Subscribe() => AltEvents.SlideEnded += OnSlide;
        protected override void Unsubscribe() => AltEvents.SlideEnded -= OnSlide;
    }

    [RegisterAchievement("PepsimanTruckDodge", "Skills.Pepsiman.TruckDodge", null, 0u,
        typeof(TruckDodgeServer))]
    public class TruckDodgeAchievement : PepsimanAchievement { }

    public class TruckDodgeServer : OwnerCountServer
    {
        protected override int Goal => 10;
        protected override void Attach(Action<CharacterBody> h, bool on)
        { if (on) AltEvents.ArmoredHit += h; else AltEvents.ArmoredHit -= h; }
    }

    [RegisterAchievement("PepsimanDrinkBreak", "Skills.Pepsiman.DrinkBreak", null, 0u,
        typeof(DrinkBreakServer))]
    public class DrinkBreakAchievement : PepsimanAchievement { }

    public class DrinkBreakServer : PepsimanServerAchievement
    {
        /// <summary>
        /// Total health healed by cans, kept apart from count and reset on each Subscribe. For
        /// example, heals of 400, 400 and 250 reach 1050 on the third and grant.
        /// </summary>
        float healed;
        void OnHeal(CharacterBody b, float hp)
        {
            if (!IsCurrentBody(b)) return;
            healed += hp;
            if (healed >= 1000f) Add(1, 1);
        }
        protected override void Subscribe()
        {
            healed = 0;
            AltEvents.CanHealed += OnHeal;
        }
        protected override void Unsubscribe() => AltEvents.CanHealed -= OnHeal;
    }

    [RegisterAchievement("PepsimanBarricade", "Skills.Pepsiman.Barricade", null, 0u,
        typeof(BarricadeServer))]
    public class BarricadeAchievement : PepsimanAchievement { }

    // Lands 3 distinct Pepsi Machines on enemies in one stage.
    public class BarricadeServer : PepsimanServerAchievement
    {
        /// <summary>
        /// Distinct machine ids hit this stage. Repeat hits by one machine add nothing, and the
        /// third distinct id grants.
        /// </summary>
        readonly HashSet<int> machines = new HashSet<int>();
        void OnHit(CharacterBody b, int id)
        {
            if (IsCurrentBody(b) && machines.Add(id) && machines.Count >= 3)
                Add(1, 1);
        }
        /// <summary>
        /// Clearing each stage keeps the three-machine goal within one stage.
        /// </summary>
        void OnStage(Stage s) => machines.Clear();
        protected override void Subscribe()
        {
            machines.Clear();
            AltEvents.MachineHit += OnHit;
            Stage.onServerStageBegin += OnStage;
        }
        protected override void Unsubscribe()
        {
            AltEvents.MachineHit -= OnHit;
            Stage.onServerStageBegin -= OnStage;
        }
    }

    [RegisterAchievement("PepsimanCollector", "Skills.Pepsiman.Collector", null, 0u,
        typeof(CollectorServer))]
    public class CollectorAchievement : PepsimanAchievement { }

    public class CollectorServer : OwnerCountServer
    {
        protected override int Goal => 25;
        protected override void Attach(Action<CharacterBody> h, bool on)
        { if (on) AltEvents.CanCollected += h; else AltEvents.CanCollected -= h; }
    }

    [RegisterAchievement("PepsimanHurdler", "Skills.Pepsiman.Hurdler", null, 0u)]
    public class HurdlerAchievement : BaseAchievement
    {
        /// <summary>
        /// Counted on the client rather than by a server tracker; reset on install and whenever the
        /// body requirement breaks.
        /// </summary>
        int jumps;

        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex("PepsimanBody");

        public override void OnInstall()
        {
            base.OnInstall();
            jumps = 0;
            AltEvents.Jumped += OnJump;
        }

        public override void OnUninstall()
        {
            AltEvents.Jumped -= OnJump;
            base.OnUninstall();
        }

        // The count is for one life: it starts again once the body is lost.
        public override void OnBodyRequirementBroken()
        {
            jumps = 0;
            base.OnBodyRequirementBroken();
        }

        void OnJump(CharacterBody b)
        {
            // meetsBodyRequirement limits counting to when this user plays Pepsiman, and the
            // authority check limits it to bodies this client controls.
            if (!meetsBodyRequirement || !b || !b.hasEffectiveAuthority)
                return;
            if (++jumps >= 50)
                Grant();
        }
    }

    [RegisterAchievement("PepsimanPepsiRush", "Skills.Pepsiman.PepsiRush", null, 0u)]
    public class PepsiRushAchievement : BaseEndingAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// Any winning ending qualifies while the requirement body is met, whatever the difficulty.
        /// </summary>
        public override bool ShouldGrant(RunReport runReport)
            => meetsBodyRequirement && runReport.gameEnding && runReport.gameEnding.isWin;
    }

    [RegisterAchievement("PepsimanPepsiTruck", "Skills.Pepsiman.PepsiTruck", null, 0u)]
    public class PepsiTruckAchievement : BaseEndingAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// DifficultyIndex.Hard is Monsoon, so the &gt;= comparison also accepts any difficulty
        /// index above it.
        /// </summary>
        public override bool ShouldGrant(RunReport runReport)
            => meetsBodyRequirement
               && runReport.gameEnding && runReport.gameEnding.isWin
               && Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Hard;
    }

    /// <summary>
    /// Win and difficulty checks come from the game's per-survivor Monsoon base class; only the
    /// required body is supplied here.
    /// </summary>
    [RegisterAchievement("PepsimanClearGameMonsoon", "Skins.Pepsiman.Original", null, 0u)]
    public class PepsimanMasteryAchievement : BasePerSurvivorClearGameMonsoonAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex()
            => BodyCatalog.FindBodyIndex("PepsimanBody");
    }
}
