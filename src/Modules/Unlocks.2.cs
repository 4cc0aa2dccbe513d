/*
 * Defines the Pepsiman unlockables and the achievements that grant them. Init reads the
 * ForceUnlockAll config option, builds one Entry per challenge through Define, and builds the
 * mastery skin entry. Build registers each entry's language tokens and UnlockableDef and indexes
 * the entry by key for For. Hook feeds AchievementDefs built from this assembly's
 * RegisterAchievement attributes into the game's collection step, then gives each registered
 * Pepsiman achievement its icon. The achievement classes below split the work in two. A
 * client-side PepsimanAchievement switches on its server tracker while the player is Pepsiman, and
 * each tracker counts events until it reaches its goal, then grants the achievement and stops
 * listening.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Achievements;
using RoR2BepInExPack.VanillaFixes;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// The Pepsiman skill and skin unlocks. Each is an UnlockableDef paired with an
    /// achievement of the matching identifier.
    /// </summary>
    public static class Unlocks
    {
        /// <summary>
        /// One challenge: its key, the achievement and unlockable identifiers derived from it, and
        /// the display text, plus the UnlockableDef once Build has run.
        /// </summary>
        public sealed class Entry
        {
            public string key;          // "CanToss"
            public string achievementId; // "PepsimanCanToss"
            public string unlockableId;  // "Skills.Pepsiman.CanToss"
            /// <summary>
            /// The same name feeds both the achievement name token and the unlock name token in
            /// Build.
            /// </summary>
            public string name, description;
            public UnlockableDef def;
        }

        /// <summary>
        /// When true, For and OriginalSkinUnlockable both give null instead of a def, so callers
        /// get no unlock requirement.
        /// </summary>
        public static bool ForceUnlockAll;

        // The mastery skin unlock.
        public static UnlockableDef OriginalSkinUnlockable;

        /// <summary>
        /// For example, For("CanToss") returns the def built for "Skills.Pepsiman.CanToss". An
        /// unknown key, a call made before Init, or ForceUnlockAll being set all give null.
        /// </summary>
        public static UnlockableDef For(string key) =>
            !ForceUnlockAll && entries.TryGetValue(key, out var e) ? e.def : null;

        /// <summary>
        /// A repeated key overwrites the dictionary entry, but both copies stay in ordered.
        /// </summary>
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Build order; it sets each def's sortScore and the order of the icon pass in Hook.
        /// </summary>
        private static readonly List<Entry> ordered = new List<Entry>();
        /// <summary>
        /// Every UnlockableDef built, in Build order, including the mastery skin.
        /// </summary>
        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();

        /// <summary>
        /// Must run after the plugin instance exists, since it reads the plugin's Config, and
        /// before anything calls For.
        /// </summary>
        public static void Init()
        {
            ForceUnlockAll = PepsimanPlugin.instance.Config.Bind("Unlocks", "ForceUnlockAll", false,
                "Unlock every Pepsiman alternate skill, passive and skin without earning them (for testing).").Value;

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
            Define("Collector", "Thirsty Work", "As Pepsiman, pick up 25 Pepsi cans in one life.");
            Define("Hurdler", "Over The Top", "As Pepsiman, jump 50 times in one life.");

            // Built directly rather than through Define because its identifiers do not follow the
            // "Pepsiman" + key and "Skills.Pepsiman." + key pattern.
            var mastery = new Entry { key = "OriginalSkin", achievementId = "PepsimanClearGameMonsoon",
                unlockableId = "Skins.Pepsiman.Original",
                name = "Pepsiman: Mastery", description = "As Pepsiman, beat the game or obliterate on Monsoon or higher." };
            Build(mastery, "PEPSIMAN_SKIN_ORIGINAL_UNLOCK_NAME");
            OriginalSkinUnlockable = ForceUnlockAll ? null : mastery.def;
        }

        /// <summary>
        /// For example, "CanToss" gives achievementId "PepsimanCanToss", unlockableId
        /// "Skills.Pepsiman.CanToss" and unlock token "PEPSIMAN_UNLOCK_CANTOSS_NAME". These
        /// identifiers are the ones the RegisterAchievement attributes below repeat.
        /// </summary>
        private static void Define(string key, string name, string description)
        {
            Build(new Entry { key = key, achievementId = "Pepsiman" + key,
                unlockableId = "Skills.Pepsiman." + key, name = name, description = description },
                "PEPSIMAN_UNLOCK_" + key.ToUpper() + "_NAME");
        }

        private static void Build(Entry e, string unlockNameToken)
        {
            // For example, "ACHIEVEMENT_PEPSIMANCANTOSS_NAME". AddMissing builds the same token
            // names from the attribute identifier, so the text registered here is what the
            // achievement shows.
            var nameToken = "ACHIEVEMENT_" + e.achievementId.ToUpper() + "_NAME";
            var descToken = "ACHIEVEMENT_" + e.achievementId.ToUpper() + "_DESCRIPTION";
            R2API.LanguageAPI.Add(nameToken, e.name);
            R2API.LanguageAPI.Add(descToken, e.description);
            R2API.LanguageAPI.Add(unlockNameToken, e.name);

            var def = ScriptableObject.CreateInstance<UnlockableDef>();
            def.cachedName = e.unlockableId;
            def.name = e.unlockableId;
            def.nameToken = unlockNameToken;
            // The lambdas look up the strings each time they are called, so they follow the
            // language in use at that moment rather than at Init.
            def.getHowToUnlockString = () => Language.GetStringFormatted("UNLOCK_VIA_ACHIEVEMENT_FORMAT",
                Language.GetString(nameToken), Language.GetString(descToken));
            def.getUnlockedString = () => Language.GetStringFormatted("UNLOCKED_FORMAT",
                Language.GetString(nameToken), Language.GetString(descToken));
            // ordered.Count is read before this entry is added, so CanToss gets 100, Hurdler 113
            // and the mastery entry 114.
            def.sortScore = 100 + ordered.Count;
            def.achievementIcon = Art.MakeSprite(StaticValues.pepsiBlue, StaticValues.pepsiRed);

            e.def = def;
            unlockableDefs.Add(def);
            // The def is stored on the entry, then the entry is indexed, so For only ever returns
            // entries that have a def.
            entries[e.key] = e;
            ordered.Add(e);
        }

        // Adds an AchievementDef for every type in this assembly carrying a
        // RegisterAchievement attribute whose identifier is not registered yet.
        private static void AddMissing(List<string> identifiers, Dictionary<string, AchievementDef> map, List<AchievementDef> defs)
        {
            // The two counts serve only the log line at the end.
            int added = 0, already = 0;

            // Scans every type in the mod assembly, so any class given the attribute is picked up
            // without being listed anywhere.
            foreach (var type in typeof(Unlocks).Assembly.GetTypes())
            {
                var reg = (RegisterAchievementAttribute)Attribute.GetCustomAttribute(type, typeof(RegisterAchievementAttribute));
                if (reg == null) continue;

                // Identifiers the game already collected are skipped, which also keeps map.Add
                // below from throwing on a duplicate key.
                if (map.ContainsKey(reg.identifier)) { already++; continue; }

                // The token names match the scheme in Build, so the achievement picks up the text
                // registered there.
                var upper = reg.identifier.ToUpper();
                var def = new AchievementDef
                {
                    identifier = reg.identifier,
                    unlockableRewardIdentifier = reg.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = reg.prerequisiteAchievementIdentifier,
                    nameToken = "ACHIEVEMENT_" + upper + "_NAME",
                    descriptionToken = "ACHIEVEMENT_" + upper + "_DESCRIPTION",
                    lunarCoinReward = reg.lunarCoinReward,
                    type = type,
                    serverTrackerType = reg.serverTrackerType
                };
                // The identifier list, def list and map are updated together so the three stay
                // consistent for the game's later steps.
                identifiers.Add(def.identifier);
                defs.Add(def);
                map.Add(def.identifier, def);
                added++;
            }
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] achievements: {already} registered by the game, {added} added by the mod");
        }

        public static void Hook()
        {
            // Hook only subscribes handlers; Init must have filled ordered before
            // onAchievementsRegistered fires, or the icon loop has nothing to walk.
            SaferAchievementManager.OnCollectAchievementDefs += AddMissing;

            AchievementManager.onAchievementsRegistered += () =>
            {
                foreach (var e in ordered)
                {
                    var def = AchievementManager.GetAchievementDef(e.achievementId);
                    // An entry whose identifier was never registered comes back null and is
                    // skipped.
                    def?.SetAchievedIcon(Art.MakeSprite(StaticValues.pepsiBlue, StaticValues.pepsiRed));
                }
            };
        }
    }

    /// <summary>Shared bookkeeping for the Pepsiman achievement kit.</summary>
    public abstract class PepsimanAchievement : BaseAchievement
    {
        /// <summary>
        /// Restricts the achievement to the body registered under the name "PepsimanBody".
        /// </summary>
        public override RoR2.BodyIndex LookUpRequiredBodyIndex() =>
            RoR2.BodyCatalog.FindBodyIndex("PepsimanBody");

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // While the player is Pepsiman, this switches on the server tracker named in the
            // attribute; it is switched off again when the body requirement breaks.
            SetServerTracked(true);
        }

        /// <summary>
        /// The tracker is switched off before the base class handles the loss of the body.
        /// </summary>
        public override void OnBodyRequirementBroken() { SetServerTracked(false); base.OnBodyRequirementBroken(); }
    }

    /// <summary>Base for server-side achievement trackers that count a stat per life / per stage.</summary>
    public abstract class PepsimanServerAchievement : BaseServerAchievement
    {
        /// <summary>
        /// Progress toward the goal. OnInstall resets it, and switching tracking off then on again
        /// installs a fresh tracker, so counts restart each time the Pepsiman body requirement is
        /// met again.
        /// </summary>
        protected int count;

        protected abstract void Subscribe();
        protected abstract void Unsubscribe();

        /// <summary>
        /// count is zeroed before Subscribe, so no event can reach a stale total.
        /// </summary>
        public override void OnInstall()   { base.OnInstall(); count = 0; Subscribe(); }

        public override void OnUninstall() { Unsubscribe(); base.OnUninstall(); }

        /// <summary>
        /// Worked example with goal 10: the tenth call brings count to 10, grants the achievement
        /// and unsubscribes, so no later event adds to it. The second Unsubscribe in OnUninstall
        /// then removes handlers that are already gone, which C# events ignore.
        /// </summary>
        protected void Add(int n, int goal) { count += n; if (count >= goal) { Grant(); Unsubscribe(); } }
    }

    /// <summary>A server achievement that counts one owner event per run life.</summary>
    public abstract class OwnerCountServer : PepsimanServerAchievement
    {
        /// <summary>
        /// Number of owner events needed.
        /// </summary>
        protected abstract int Goal { get; }

        /// <summary>
        /// Adds handler to the subclass's event when on is true and removes it when false.
        /// </summary>
        protected abstract void Attach(Action<RoR2.CharacterBody> handler, bool on);

        /// <summary>
        /// Only events raised for this tracker's own body are counted.
        /// </summary>
        private void OnOwner(RoR2.CharacterBody b) { if (IsCurrentBody(b)) Add(1, Goal); }

        /// <summary>
        /// Each call wraps OnOwner in a new delegate, but delegates compare equal by target and
        /// method, so the removal in Unsubscribe still matches.
        /// </summary>
        protected override void Subscribe()   { Attach(OnOwner, true); }

        protected override void Unsubscribe() { Attach(OnOwner, false); }
    }

    /// <summary>A server achievement driven by owner kills.</summary>
    public abstract class KillServer : PepsimanServerAchievement
    {
        /// <summary>
        /// Called for every character death in the game; subclasses filter it to kills that count.
        /// </summary>
        protected abstract void OnKill(RoR2.DamageReport report);

        /// <summary>
        /// Both handlers are attached together, and Unsubscribe detaches both.
        /// </summary>
        protected override void Subscribe()
        {
            RoR2.GlobalEventManager.onCharacterDeathGlobal += OnKill;
            RoR2.Stage.onServerStageBegin += ResetOnStage;
        }

        protected override void Unsubscribe()
        {
            RoR2.GlobalEventManager.onCharacterDeathGlobal -= OnKill;
            RoR2.Stage.onServerStageBegin -= ResetOnStage;
        }

        /// <summary>
        /// Off by default, so kill counts carry across stages unless a subclass turns this on.
        /// </summary>
        protected virtual bool PerStage => false;

        /// <summary>
        /// With PerStage on, reaching a new stage zeroes the count, so the goal must be met within
        /// one stage.
        /// </summary>
        private void ResetOnStage(RoR2.Stage s) { if (PerStage) count = 0; }
    }

    // One achievement/server tracker pair per challenge. "Per stage" ones reset
    // at stage start.

    [RegisterAchievement("PepsimanCanToss", "Skills.Pepsiman.CanToss", null, 0, typeof(CanTossServer))]
    public class CanTossAchievement : PepsimanAchievement { }
    /// <summary>
    /// Grants after 10 CounterCanHit events for this body.
    /// </summary>
    public class CanTossServer : OwnerCountServer
    {
        protected override int Goal => 10;

        protected override void Attach(Action<RoR2.CharacterBody> h, bool on)
        {
            if (on) global::PepsimanMod.Components.AltEvents.CounterCanHit += h;
            else global::PepsimanMod.Components.AltEvents.CounterCanHit -= h;
        }
    }

    [RegisterAchievement("PepsimanSlamDunk", "Skills.Pepsiman.SlamDunk", null, 0, typeof(SlamDunkServer))]
    public class SlamDunkAchievement : PepsimanAchievement { }
    /// <summary>
    /// Counts kills made while the killer's motor is off the ground, and resets at every stage;
    /// five such kills grant it.
    /// </summary>
    public class SlamDunkServer : KillServer
    {
        protected override bool PerStage => true;

        protected override void OnKill(RoR2.DamageReport r)
        {
            // Deaths with no attacker body, or caused by another player, are ignored.
            if (!r.attackerBody || !IsCurrentBody(r.attackerBody)) return;
            var motor = r.attackerBody.characterMotor;
            // A body without a characterMotor never counts as airborne.
            if (motor && !motor.isGrounded) Add(1, 5);
        }
    }

    [RegisterAchievement("PepsimanRoundhouse", "Skills.Pepsiman.Roundhouse", null, 0, typeof(RoundhouseServer))]
    public class RoundhouseAchievement : PepsimanAchievement { }
    /// <summary>
    /// A single Strike event with n of 5 or more grants at once because the goal is 1; for example,
    /// n = 4 is ignored.
    /// </summary>
    public class RoundhouseServer : PepsimanServerAchievement
    {
        private void OnStrike(RoR2.CharacterBody b, int n) { if (n >= 5 && IsCurrentBody(b)) Add(1, 1); }

        protected override void Subscribe()   { global::PepsimanMod.Components.AltEvents.Strike += OnStrike; }

        protected override void Unsubscribe() { global::PepsimanMod.Components.AltEvents.Strike -= OnStrike; }
    }

    [RegisterAchievement("PepsimanShoulderCharge", "Skills.Pepsiman.ShoulderCharge", null, 0, typeof(ShoulderChargeServer))]
    public class ShoulderChargeAchievement : PepsimanAchievement { }
    /// <summary>
    /// At each stage start, stageClearCount of 3 or more means at least three stages have been
    /// cleared, so this is the fourth stage or later.
    /// </summary>
    public class ShoulderChargeServer : PepsimanServerAchievement
    {
        private void OnStage(RoR2.Stage s)
        {
            // GetCurrentBody must return a body, so a player with no living body when the stage
            // begins does not qualify.
            if (RoR2.Run.instance && RoR2.Run.instance.stageClearCount >= 3 && GetCurrentBody())
                Add(1, 1);
        }

        protected override void Subscribe()   { RoR2.Stage.onServerStageBegin += OnStage; }

        protected override void Unsubscribe() { RoR2.Stage.onServerStageBegin -= OnStage; }
    }

    [RegisterAchievement("PepsimanFizzShake", "Skills.Pepsiman.FizzShake", null, 0, typeof(FizzShakeServer))]
    public class FizzShakeAchievement : PepsimanAchievement { }
    /// <summary>
    /// The first FizzMaxed event for this body grants it.
    /// </summary>
    public class FizzShakeServer : OwnerCountServer
    {
        protected override int Goal => 1;

        protected override void Attach(Action<RoR2.CharacterBody> h, bool on)
        {
            if (on) global::PepsimanMod.Components.AltEvents.FizzMaxed += h;
            else global::PepsimanMod.Components.AltEvents.FizzMaxed -= h;
        }
    }

    [RegisterAchievement("PepsimanLob", "Skills.Pepsiman.Lob", null, 0, typeof(LobServer))]
    public class LobAchievement : PepsimanAchievement { }
    /// <summary>
    /// Counts kills whose inflictor object name begins with "PepsiMachineProp", so names with added
    /// suffixes still match; eight such kills grant it.
    /// </summary>
    public class LobServer : KillServer
    {
        protected override void OnKill(RoR2.DamageReport r)
        {
            // A missing damageInfo or inflictor leaves infl null, and the kill is not counted.
            var infl = r.damageInfo?.inflictor;
            if (r.attackerBody && IsCurrentBody(r.attackerBody) && infl && infl.name.StartsWith("PepsiMachineProp"))
                Add(1, 8);
        }
    }

    [RegisterAchievement("PepsimanHurdle", "Skills.Pepsiman.Hurdle", null, 0, typeof(HurdleServer))]
    public class HurdleAchievement : PepsimanAchievement { }
    /// <summary>
    /// A single SlideEnded event with n of 5 or more grants it; lower values are ignored.
    /// </summary>
    public class HurdleServer : PepsimanServerAchievement
    {
        private void OnSlide(RoR2.CharacterBody b, int n) { if (n >= 5 && IsCurrentBody(b)) Add(1, 1); }

        protected override void Subscribe()   { global::PepsimanMod.Components.AltEvents.SlideEnded += OnSlide; }

        protected override void Unsubscribe() { global::PepsimanMod.Components.AltEvents.SlideEnded -= OnSlide; }
    }

    [RegisterAchievement("PepsimanTruckDodge", "Skills.Pepsiman.TruckDodge", null, 0, typeof(TruckDodgeServer))]
    public class TruckDodgeAchievement : PepsimanAchievement { }
    /// <summary>
    /// Grants after 10 ArmoredHit events for this body.
    /// </summary>
    public class TruckDodgeServer : OwnerCountServer
    {
        protected override int Goal => 10;

        protected override void Attach(Action<RoR2.CharacterBody> h, bool on)
        {
            if (on) global::PepsimanMod.Components.AltEvents.ArmoredHit += h;
            else global::PepsimanMod.Components.AltEvents.ArmoredHit -= h;
        }
    }

    [RegisterAchievement("PepsimanDrinkBreak", "Skills.Pepsiman.DrinkBreak", null, 0, typeof(DrinkBreakServer))]
    public class DrinkBreakAchievement : PepsimanAchievement { }
    /// <summary>
    /// Sums the healing reported by CanHealed for this body and grants once the total reaches 1000;
    /// for example, 600 then 450 gives 1050 and grants on the second event.
    /// </summary>
    public class DrinkBreakServer : PepsimanServerAchievement
    {
        private float healed;

        private void OnHeal(RoR2.CharacterBody b, float hp)
        {
            if (!IsCurrentBody(b)) return;
            healed += hp;
            if (healed >= 1000f) Add(1, 1);
        }

        protected override void Subscribe()
        {
            // Subscribe runs from OnInstall, so each installed tracker starts the total from zero.
            healed = 0f;
            global::PepsimanMod.Components.AltEvents.CanHealed += OnHeal;
        }

        protected override void Unsubscribe() { global::PepsimanMod.Components.AltEvents.CanHealed -= OnHeal; }
    }

    [RegisterAchievement("PepsimanBarricade", "Skills.Pepsiman.Barricade", null, 0, typeof(BarricadeServer))]
    public class BarricadeAchievement : PepsimanAchievement { }
    /// <summary>
    /// Tracks distinct machine ids per stage. Repeat hits from the same machine add nothing, and
    /// the third different id grants it; for example, ids 4, 4, 9, 12 grant on 12.
    /// </summary>
    public class BarricadeServer : PepsimanServerAchievement
    {
        private readonly HashSet<int> machines = new HashSet<int>();

        private void OnHit(RoR2.CharacterBody b, int id)
        {
            // The && order means an id is only recorded when the event belongs to this tracker's
            // body.
            if (IsCurrentBody(b) && machines.Add(id) && machines.Count >= 3) Add(1, 1);
        }

        /// <summary>
        /// Clearing at each stage start makes the three machines a per-stage goal.
        /// </summary>
        private void OnStage(RoR2.Stage s) { machines.Clear(); }

        protected override void Subscribe()
        {
            machines.Clear();
            global::PepsimanMod.Components.AltEvents.MachineHit += OnHit;
            RoR2.Stage.onServerStageBegin += OnStage;
        }

        protected override void Unsubscribe()
        {
            global::PepsimanMod.Components.AltEvents.MachineHit -= OnHit;
            RoR2.Stage.onServerStageBegin -= OnStage;
        }
    }

    [RegisterAchievement("PepsimanCollector", "Skills.Pepsiman.Collector", null, 0, typeof(CollectorServer))]
    public class CollectorAchievement : PepsimanAchievement { }
    /// <summary>
    /// Grants after 25 CanCollected events for this body.
    /// </summary>
    public class CollectorServer : OwnerCountServer
    {
        protected override int Goal => 25;

        protected override void Attach(Action<RoR2.CharacterBody> h, bool on)
        {
            if (on) global::PepsimanMod.Components.AltEvents.CanCollected += h;
            else global::PepsimanMod.Components.AltEvents.CanCollected -= h;
        }
    }

    // Client-side jump counter.
    [RegisterAchievement("PepsimanHurdler", "Skills.Pepsiman.Hurdler", null, 0, null)]
    public class HurdlerAchievement : BaseAchievement
    {
        /// <summary>
        /// Jumps counted since the body requirement was last met.
        /// </summary>
        private int jumps;

        public override RoR2.BodyIndex LookUpRequiredBodyIndex() => RoR2.BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// The counter resets on install and the handler is attached in the same step.
        /// </summary>
        public override void OnInstall()
        {
            base.OnInstall();
            jumps = 0;
            global::PepsimanMod.Components.AltEvents.Jumped += OnJump;
        }

        public override void OnUninstall()
        {
            global::PepsimanMod.Components.AltEvents.Jumped -= OnJump;
            base.OnUninstall();
        }

        // The count is for one life: it starts again once the body is lost.
        public override void OnBodyRequirementBroken()
        {
            jumps = 0;
            base.OnBodyRequirementBroken();
        }

        private void OnJump(RoR2.CharacterBody b)
        {
            // Counts only while the player is Pepsiman, and only for jumps raised for a body this
            // client has authority over.
            if (!meetsBodyRequirement || !b || !b.hasEffectiveAuthority) return;
            // The 50th counted jump grants the achievement.
            if (++jumps >= 50) Grant();
        }
    }

    // Ending-based: nothing to count, just read the run result at the end.
    [RegisterAchievement("PepsimanPepsiRush", "Skills.Pepsiman.PepsiRush", null, 0, null)]
    public class PepsiRushAchievement : BaseEndingAchievement
    {
        /// <summary>
        /// Same body restriction as PepsimanAchievement, applied directly because this class does
        /// not derive from it.
        /// </summary>
        public override RoR2.BodyIndex LookUpRequiredBodyIndex() => RoR2.BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// Grants when the run ended as Pepsiman with an ending marked as a win; a run with no
        /// gameEnding never qualifies.
        /// </summary>
        public override bool ShouldGrant(RoR2.RunReport runReport) =>
            meetsBodyRequirement && runReport.gameEnding && runReport.gameEnding.isWin;
    }

}
