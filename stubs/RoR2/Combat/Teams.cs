// Stand-in for the game's teams and physics layers: TeamIndex, TeamMask, TeamComponent (live members
// per team), TeamFilter and LayerIndex (the layer numbers bodies, the world and projectiles sit on).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask none = default;
        public static readonly TeamMask all = new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public static readonly TeamMask allButNeutral = new TeamMask { a = (byte)(all.a & ~1) };

        static bool Valid(TeamIndex t) => t >= 0 && t < TeamIndex.Count;
        public bool HasTeam(TeamIndex t) => Valid(t) && (a & (1 << (int)t)) != 0;
        public void AddTeam(TeamIndex t) { if (Valid(t)) a |= (byte)(1 << (int)t); }
        public void RemoveTeam(TeamIndex t) { if (Valid(t)) a &= (byte)~(1 << (int)t); }

        // Every team but the given one and Neutral (which fights nobody).
        public static TeamMask GetEnemyTeams(TeamIndex t)
        {
            TeamMask m = allButNeutral;
            m.RemoveTeam(t);
            return m;
        }
        public static TeamMask AllExcept(TeamIndex t) { TeamMask m = all; m.RemoveTeam(t); return m; }
    }

    // Which team a body belongs to; keeps the live members of each team.
    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = NewLists();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnly = Wrap();
        static readonly ReadOnlyCollection<TeamComponent> empty = new List<TeamComponent>().AsReadOnly();
        static List<TeamComponent>[] NewLists() { var l = new List<TeamComponent>[(int)TeamIndex.Count]; for (int i = 0; i < l.Length; i++) l[i] = new List<TeamComponent>(); return l; }
        static ReadOnlyCollection<TeamComponent>[] Wrap() { var r = new ReadOnlyCollection<TeamComponent>[members.Length]; for (int i = 0; i < r.Length; i++) r[i] = members[i].AsReadOnly(); return r; }

        public bool hideAllyCardDisplay;
        TeamIndex _teamIndex = TeamIndex.None;
        bool registered;
        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { if (_teamIndex == value) return; Unregister(); _teamIndex = value; if (isActiveAndEnabled) Register(); }
        }

        void Awake() { body = GetComponent<CharacterBody>(); }
        void OnEnable() { Register(); }
        void OnDisable() { Unregister(); }
        void OnDestroy() { Unregister(); }

        void Register()
        {
            if (registered || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            members[(int)_teamIndex].Add(this);
            registered = true;
        }
        void Unregister()
        {
            if (!registered) return;
            members[(int)_teamIndex].Remove(this);
            registered = false;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnly[(int)teamIndex] : empty;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (gameObject && gameObject.TryGetComponent(out TeamComponent t)) return t.teamIndex;
            return TeamIndex.None;
        }
    }

    // The team of a projectile or other non-body object.
    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    // The physics layers the game uses. world holds the stage geometry.
    public struct LayerIndex
    {
        /// <summary>
        /// Layer numbers are fixed constants in this stub, whereas the game's LayerIndex looks each
        /// layer up by name from the project's layer settings.
        /// </summary>
        public int intVal;
        public LayerMask mask => (LayerMask)(1 << intVal);
        LayerIndex(int i) { intVal = i; }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex ignoreRaycast = new LayerIndex(2);
        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex ragdoll = new LayerIndex(9);
        public static readonly LayerIndex fakeActor = new LayerIndex(10);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(13);
        public static readonly LayerIndex debris = new LayerIndex(14);
        public static readonly LayerIndex projectile = new LayerIndex(15);
        public static readonly LayerIndex pickups = new LayerIndex(16);
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex(17);
        public static readonly LayerIndex projectileWorldOnly = new LayerIndex(18);
        public static readonly LayerIndex playerBody = new LayerIndex(19);
        public static readonly LayerIndex enemyBody = new LayerIndex(20);
        public static readonly LayerIndex noCollision = new LayerIndex(21);
    }
}
