// Stand-in for the game's damage records: DamageType/DamageTypeCombo, DamageInfo, DamageReport,
// DamageDealtMessage, ProcChainMask, DotController.DotIndex and the GlobalEventManager combat events.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, WeakPointHit = 16,
        Stun1s = 32, IgniteOnHit = 64, Freeze2s = 128, ClayGoo = 256, BleedOnHit = 512, PercentIgniteOnHit = 1024,
        AOE = 2048, Nullify = 4096, BypassOneShotProtection = 8192, Silent = 16384, BypassBlock = 32768,
        FallDamage = 65536, VoidDeath = 131072,
    }

    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16 }

    // The newer damage type record; converts to and from the plain DamageType flags.
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public ulong damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType t, ulong ext, DamageSource src) { damageType = t; damageTypeExtended = ext; damageSource = src; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, 0, DamageSource.NoneSpecified);
        public static implicit operator DamageType(DamageTypeCombo c) => c.damageType;
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) { a.damageType |= b; return a; }
        public static DamageTypeCombo operator &(DamageTypeCombo a, DamageType b) { a.damageType &= b; return a; }
        public static bool operator ==(DamageTypeCombo a, DamageTypeCombo b) => a.damageType == b.damageType && a.damageTypeExtended == b.damageTypeExtended;
        public static bool operator !=(DamageTypeCombo a, DamageTypeCombo b) => !(a == b);
        public override bool Equals(object o) => o is DamageTypeCombo c && c == this;
        public override int GetHashCode() => damageType.GetHashCode();
        public bool Has(DamageType t) => (damageType & t) != 0;
        public static DamageTypeCombo Generic => DamageType.Generic;
    }

    public enum DamageColorIndex : byte { Default, Poison, CritHeal, Heal, Item, Bleed, WeakPoint, Fragile, DeathMark, Void, Count }

    /// <summary>
    /// This stub keeps only the raw mask, whereas the game's ProcChainMask also has methods to add
    /// and test procs.
    /// </summary>
    public struct ProcChainMask
    {
        public uint mask;
    }

    /// <summary>
    /// This stub imitates only the index enum and applies no damage over time, unlike the game's
    /// DotController, which ticks burn, bleed and the other damage-over-time effects on the victim.
    /// </summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn, Helfire, PercentBurn, Poison, Blight, SuperBleed, Count }
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public bool canRejectForce = true;
    }

    // What a hit did, built by HealthComponent after the damage is applied.
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;
        public readonly DotController.DotIndex dotType;
        public bool isFallDamage => (damageInfo.damageType.damageType & DamageType.FallDamage) != 0;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo.dotIndex;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
        }
    }

    // What every client is told about a hit (here: the local one).
    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public bool crit;
        public Vector3 position;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool hitLowHealth;
        public bool isSilent => (damageType.damageType & DamageType.Silent) != 0;
    }

    // The global combat events.
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        /// <summary>
        /// No method in this stub raises this event or onServerCharacterHealed, so their handlers
        /// never run here, whereas the game raises them on executions and heals.
        /// </summary>
        public static event Action<DamageReport> onServerCharacterExecuted;
        public static event Action<DamageReport, float> onServerCharacterHealed;

        public static void ServerDamageDealt(DamageReport report) => Raise(onServerDamageDealt, report);
        public static void ClientDamageNotified(DamageDealtMessage msg) => Raise(onClientDamageNotified, msg);
        public static void ServerCharacterDeath(DamageReport report) => Raise(onCharacterDeathGlobal, report);

        // A throwing handler is logged and the others still run, as with the game's event wrappers.
        static void Raise<T>(Action<T> ev, T arg)
        {
            if (ev == null) return;
            foreach (Action<T> h in ev.GetInvocationList())
            {
                try { h(arg); }
                catch (Exception e) { Debug.LogError(e); }
            }
        }
    }
}
