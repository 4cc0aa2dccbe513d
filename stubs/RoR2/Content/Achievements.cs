// Stand-in for the game's achievements (RoR2.AchievementDef, RegisterAchievementAttribute, AchievementManager,
// UserAchievementManager and RoR2.Achievements.Base*Achievement): defs collected at boot (mods add theirs through the
// BepInExPack's SaferAchievementManager event), installed per local user, body requirement, server trackers, Grant.
using System;
using System.Collections.Generic;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier,
            uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }
    }

    public class AchievementDef
    {
        public int index = -1;
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public uint lunarCoinReward;
        public Type type;
        public Type serverTrackerType;
        public Sprite achievedIcon;

        public void SetAchievedIcon(Sprite icon) => achievedIcon = icon;
        public Sprite GetAchievedIcon() => achievedIcon;
    }

    public static class AchievementManager
    {
        static readonly List<AchievementDef> defs = new List<AchievementDef>();
        static readonly Dictionary<string, AchievementDef> map = new Dictionary<string, AchievementDef>();
        public static event Action onAchievementsRegistered;

        public static int achievementCount => defs.Count;
        public static IReadOnlyList<AchievementDef> allAchievementDefs => defs;

        public static AchievementDef GetAchievementDef(string identifier) =>
            identifier != null && map.TryGetValue(identifier, out AchievementDef def) ? def : null;

        // The game's own [RegisterAchievement] types, then the mods' through SaferAchievementManager.OnCollectAchievementDefs.
        internal static void CollectAchievementDefs()
        {
            defs.Clear(); map.Clear();
            var identifiers = new List<string>();
            foreach (Type type in typeof(AchievementManager).Assembly.GetTypes())
            {
                var attr = (RegisterAchievementAttribute)Attribute.GetCustomAttribute(type, typeof(RegisterAchievementAttribute));
                if (attr == null || map.ContainsKey(attr.identifier)) continue;
                string upper = attr.identifier.ToUpperInvariant();
                var def = new AchievementDef
                {
                    identifier = attr.identifier, unlockableRewardIdentifier = attr.unlockableRewardIdentifier,
                    prerequisiteAchievementIdentifier = attr.prerequisiteAchievementIdentifier, lunarCoinReward = attr.lunarCoinReward,
                    nameToken = "ACHIEVEMENT_" + upper + "_NAME", descriptionToken = "ACHIEVEMENT_" + upper + "_DESCRIPTION",
                    type = type, serverTrackerType = attr.serverTrackerType
                };
                identifiers.Add(def.identifier); defs.Add(def); map.Add(def.identifier, def);
            }
            RaiseCollect(identifiers, map, defs);
            for (int i = 0; i < defs.Count; i++) defs[i].index = i;
            onAchievementsRegistered?.Invoke();
        }

        // Mods add their defs through the BepInExPack's SaferAchievementManager event.
        static void RaiseCollect(List<string> identifiers, Dictionary<string, AchievementDef> map, List<AchievementDef> defs)
        {
            try { RoR2BepInExPack.VanillaFixes.SaferAchievementManager.InvokeCollectAchievementDefs(identifiers, map, defs); }
            catch (Exception e) { Debug.LogError("Achievement collection failed: " + e); }
        }
    }

    // Per local user: an instance of every achievement the profile lacks, its body requirement kept up to date each frame.
    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        readonly List<BaseAchievement> installed = new List<BaseAchievement>();

        public UserAchievementManager(LocalUser localUser)
        {
            this.localUser = localUser;
            foreach (AchievementDef def in AchievementManager.allAchievementDefs)
            {
                if (localUser.userProfile.HasAchievement(def.identifier) || def.type == null || def.type.IsAbstract
                    || !typeof(BaseAchievement).IsAssignableFrom(def.type)) continue;
                var a = (BaseAchievement)Activator.CreateInstance(def.type);
                a.achievementDef = def; a.owner = this; a.localUser = localUser; a.userProfile = localUser.userProfile;
                installed.Add(a);
                Safe(a.OnInstall);
            }
        }

        internal void Update()
        {
            foreach (BaseAchievement a in installed.ToArray()) a.UpdateBodyRequirement();
        }

        internal void Grant(BaseAchievement a)
        {
            if (!installed.Remove(a)) return;
            a.userProfile.AddAchievement(a.achievementDef.identifier, false);
            Debug.Log("Achievement granted: " + a.achievementDef.identifier);
            Safe(() => a.SetServerTracked(false));
            Safe(a.OnUninstall);
        }

        internal static void Safe(Action action)
        {
            try { action(); } catch (Exception e) { Debug.LogError("Achievement error: " + e); }
        }

        internal static void UpdateAll()
        {
            foreach (LocalUser u in LocalUserManager.readOnlyLocalUsersList) u.achievementManager?.Update();
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public AchievementDef achievementDef;
        public UserAchievementManager owner;
        public LocalUser localUser;
        public UserProfile userProfile;
        public BodyIndex requiredBodyIndex = BodyIndex.None;
        public bool meetsBodyRequirement { get; private set; }
        BaseServerAchievement serverTracker;

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;

        public virtual void OnInstall()
        {
            requiredBodyIndex = LookUpRequiredBodyIndex();
            meetsBodyRequirement = requiredBodyIndex == BodyIndex.None;
        }
        public virtual void OnUninstall()
        {
            if (meetsBodyRequirement && requiredBodyIndex != BodyIndex.None) { meetsBodyRequirement = false; OnBodyRequirementBroken(); }
        }
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }

        internal void UpdateBodyRequirement()
        {
            if (requiredBodyIndex == BodyIndex.None) return;
            // Met while the player's living body is of the required kind; a death breaks it, the next body meets it again.
            CharacterBody body = localUser.cachedBody;
            bool met = body && body.bodyIndex == requiredBodyIndex && (!body.healthComponent || !body.healthComponent.died);
            if (met == meetsBodyRequirement) return;
            meetsBodyRequirement = met;
            if (met) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        public void Grant() => owner?.Grant(this);

        // Starts or stops the server-side tracker of this achievement (its serverTrackerType).
        public void SetServerTracked(bool shouldTrack)
        {
            if (shouldTrack == (serverTracker != null)) return;
            if (shouldTrack)
            {
                Type t = achievementDef.serverTrackerType;
                if (t == null || t.IsAbstract || !typeof(BaseServerAchievement).IsAssignableFrom(t)) return;
                serverTracker = (BaseServerAchievement)Activator.CreateInstance(t);
                serverTracker.achievementDef = achievementDef;
                serverTracker.clientAchievement = this;
                serverTracker.networkUser = localUser.currentNetworkUser;
                UserAchievementManager.Safe(serverTracker.OnInstall);
            }
            else
            {
                BaseServerAchievement old = serverTracker;
                serverTracker = null;
                UserAchievementManager.Safe(old.OnUninstall);
            }
        }
    }

    public abstract class BaseServerAchievement
    {
        public AchievementDef achievementDef;
        public NetworkUser networkUser;
        internal BaseAchievement clientAchievement;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }

        /// <summary>
        /// Calls the client achievement directly in this stub; in the game a server-side tracker's
        /// grant reaches the client as a network message.
        /// </summary>
        public void Grant() => clientAchievement?.Grant();

        public CharacterBody GetCurrentBody()
        {
            NetworkUser user = networkUser ? networkUser : clientAchievement?.localUser?.currentNetworkUser;
            return user ? user.GetCurrentBody() : null;
        }
        public bool IsCurrentBody(CharacterBody body) => body && GetCurrentBody() == body;
        public bool IsCurrentBody(GameObject gameObject) => gameObject && IsCurrentBody(gameObject.GetComponent<CharacterBody>());
    }

    // Granted at the end of a run when ShouldGrant says so.
    public abstract class BaseEndingAchievement : BaseAchievement
    {
        public override void OnInstall() { base.OnInstall(); Run.onClientGameOverGlobal += OnGameOver; }
        public override void OnUninstall() { Run.onClientGameOverGlobal -= OnGameOver; base.OnUninstall(); }
        void OnGameOver(Run run, RunReport report) { if (ShouldGrant(report)) Grant(); }
        public abstract bool ShouldGrant(RunReport runReport);
    }

    // Granted for winning a run on Monsoon (Hard) or above with the required survivor.
    public abstract class BasePerSurvivorClearGameMonsoonAchievement : BaseAchievement
    {
        public override void OnBodyRequirementMet() { base.OnBodyRequirementMet(); Run.onClientGameOverGlobal += OnGameOver; }
        public override void OnBodyRequirementBroken() { Run.onClientGameOverGlobal -= OnGameOver; base.OnBodyRequirementBroken(); }
        void OnGameOver(Run run, RunReport report)
        {
            if (report.gameEnding && report.gameEnding.isWin && run && run.selectedDifficulty >= DifficultyIndex.Hard) Grant();
        }
    }
}
