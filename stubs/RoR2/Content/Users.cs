// Stand-in for the game's users and profiles (RoR2.UserProfile, Loadout, LocalUser, LocalUserManager, NetworkUser):
// one local user with a profile (unlocks, achievements, loadout) and, in a lobby or run, its network user.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class Loadout
    {
        public class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            readonly Dictionary<(BodyIndex, int), uint> variants = new Dictionary<(BodyIndex, int), uint>();

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint s) ? s : 0u;
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => variants[(bodyIndex, skillSlot)] = skillVariant;
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => variants.TryGetValue((bodyIndex, skillSlot), out uint v) ? v : 0u;

            public void CopyFrom(BodyLoadoutManager other)
            {
                skins.Clear(); variants.Clear();
                foreach (var kv in other.skins) skins[kv.Key] = kv.Value;
                foreach (var kv in other.variants) variants[kv.Key] = kv.Value;
            }
        }

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest) => dest.bodyLoadoutManager.CopyFrom(bodyLoadoutManager);
    }

    public class UserProfile
    {
        public string name = "Player";
        public readonly Loadout loadout = new Loadout();
        public readonly List<string> achievementsList = new List<string>();
        readonly HashSet<string> unlocks = new HashSet<string>();

        public static event Action<UserProfile> onLoadoutChangedGlobal;
        public static event Action<UserProfile, UnlockableDef> onUnlockableGranted;
        public event Action onLoadoutChanged;

        public bool HasUnlockable(string unlockableName) => unlockableName != null && unlocks.Contains(unlockableName);
        public bool HasUnlockable(UnlockableDef unlockableDef) => unlockableDef == null || HasUnlockable(unlockableDef.cachedName);

        public void AddUnlockToken(string unlockableName)
        {
            if (string.IsNullOrEmpty(unlockableName) || !unlocks.Add(unlockableName)) return;
            onUnlockableGranted?.Invoke(this, UnlockableCatalog.GetUnlockableDef(unlockableName));
        }
        public void GrantUnlockable(UnlockableDef unlockableDef) { if (unlockableDef) AddUnlockToken(unlockableDef.cachedName); }
        public void RevokeUnlockable(UnlockableDef unlockableDef) { if (unlockableDef) unlocks.Remove(unlockableDef.cachedName); }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);
        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (HasAchievement(achievementName)) return;
            achievementsList.Add(achievementName);
            AchievementDef def = AchievementManager.GetAchievementDef(achievementName);
            if (def != null) AddUnlockToken(def.unlockableRewardIdentifier);
        }

        public void OnLoadoutChanged()
        {
            onLoadoutChanged?.Invoke();
            onLoadoutChangedGlobal?.Invoke(this);
        }

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);
    }

    public class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;
        public NetworkUser currentNetworkUser;
        public UserAchievementManager achievementManager;

        /// <summary>
        /// These three are worked out from currentNetworkUser on every read in this stub, while the
        /// game's LocalUser keeps them as cached values.
        /// </summary>
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
        public GameObject cachedBodyObject { get { CharacterBody b = cachedBody; return b ? b.gameObject : null; } }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        // Signs in the one local user (at boot), with a fresh profile and its achievements.
        internal static LocalUser SignIn(UserProfile profile)
        {
            var user = new LocalUser { id = users.Count + 1, userProfile = profile };
            users.Add(user);
            user.achievementManager = new UserAchievementManager(user);
            onUserSignIn?.Invoke(user);
            return user;
        }
    }

    // The network face of a player: body preference, master and current body (one process: always the local player).
    public class NetworkUser : MonoBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();

        public LocalUser localUser;
        public CharacterMaster master;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public string userName => localUser != null && localUser.userProfile != null ? localUser.userProfile.name : name;
        /// <summary>
        /// True just when a LocalUser is attached; in the game this flag comes from Unity
        /// networking's local-player authority instead.
        /// </summary>
        public bool isLocalPlayer => localUser != null;
        public bool isParticipating = true;

        void OnEnable() { instances.Add(this); if (localUser != null && !localPlayers.Contains(this)) localPlayers.Add(this); }
        void OnDisable() { instances.Remove(this); localPlayers.Remove(this); }

        internal void SetLocalUser(LocalUser user)
        {
            localUser = user;
            user.currentNetworkUser = this;
            if (!localPlayers.Contains(this)) localPlayers.Add(this);
        }

        /// <summary>
        /// Sets the preference at once on this object, while in the game this is a networked
        /// command that runs on the server.
        /// </summary>
        public void CmdSetBodyPreference(BodyIndex bodyIndex) => bodyIndexPreference = bodyIndex;

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        public UserProfile GetUserProfile() => localUser?.userProfile;
    }
}
