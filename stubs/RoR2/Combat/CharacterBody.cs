// Stand-in for the game's CharacterBody: the body's component links, its stats (base + per level, then
// RecalculateStatsAPI's coefficients, recomputed on buff changes), buffs (counted and timed) and body events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, ImmuneToExecutes = 16,
            SprintAnyDirection = 32, ResistantToAOE = 64, HasBackstabPassive = 128, ImmuneToVoidDeath = 256,
            Devotion = 512, OverheatImmune = 1024, Void = 2048, IgnoreItemUpdates = 4096,
        }

        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        public static event Action<CharacterBody, BuffDef> onBuffFirstStackGained;
        public static event Action<CharacterBody, BuffDef> onBuffFinalStackLost;
        public event Action onRecalculateStats;

        // Identity and presentation.
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public GameObject defaultCrosshairPrefab;
        public Transform aimOriginTransform, coreTransform;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isChampion;
        public bool isBoss;
        public float outOfCombatStopwatch, outOfDangerStopwatch;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;

        // Base and per-level stats.
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        // Computed stats.
        public float level = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        /// <summary>
        /// Fixed at 2 in this stub because nothing below changes it, whereas the game raises the
        /// crit multiplier with items.
        /// </summary>
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        /// <summary>
        /// Fixed at 1 in this stub, whereas the game lowers the effective maximum health with curse
        /// stacks.
        /// </summary>
        public float cursePenalty { get; private set; } = 1f;
        public float maxBarrier => healthComponent ? healthComponent.fullCombinedHealth : maxHealth;

        bool _isSprinting;
        public bool isSprinting
        {
            get => _isSprinting;
            set { if (_isSprinting == value) return; _isSprinting = value; RecalculateStats(); }
        }

        // Component links.
        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public GameObject masterObject;
        public GameObject currentVehicleObject;
        public VehicleSeat currentVehicle => currentVehicleObject ? currentVehicleObject.GetComponent<VehicleSeat>() : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        /// <summary>
        /// Always true in this stub, whereas the game grants effective authority only on the
        /// instance that controls the body over the network.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool hasAuthority => true;
        /// <summary>
        /// Always false in this stub, whereas in the game a body counts as elite while it carries
        /// an elite buff.
        /// </summary>
        public bool isElite => false;
        public float radius => characterMotor ? characterMotor.capsuleRadius : 1f;

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;
        public Vector3 footPosition
        {
            get
            {
                Vector3 p = transform.position;
                if (characterMotor) p.y += characterMotor.capsuleCenterY - characterMotor.capsuleHeight * 0.5f;
                return p;
            }
        }

        // Buffs: a count per BuffIndex, and timers that each remove one stack when they run out.
        int[] buffs = new int[0];
        public struct TimedBuff { public BuffIndex buffIndex; public float timer; public float totalDuration; }
        public readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool statsDirty;

        public void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
            rigidbody = GetComponent<Rigidbody>();
            RecalculateStats();
        }

        public void Start()
        {
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && !healthComponent.died) healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        public void OnDestroy() { onBodyDestroyGlobal?.Invoke(this); }

        public void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) { timedBuffs[i] = t; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        // The game's stat pass, in plain form: base + level, then the R2API coefficients.
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = level - 1f;
            // Unlike the game's stat pass, no items and no buff effects enter this pass. A buff
            // changes stats here only through a RecalculateStatsAPI handler that reads its count.
            R2API.RecalculateStatsAPI.StatHookEventArgs a = R2API.RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * lv + a.baseHealthAdd) * (1f + a.healthMultAdd));
            maxShield = baseMaxShield + levelMaxShield * lv;
            regen = (baseRegen + levelRegen * lv + a.baseRegenAdd) * (1f + a.regenMultAdd);
            float speed = (baseMoveSpeed + levelMoveSpeed * lv + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd);
            if (isSprinting) speed *= sprintingSpeedMultiplier;
            moveSpeed = speed / (1f + a.moveSpeedReductionMultAdd);
            acceleration = moveSpeed / Mathf.Max(0.01f, baseMoveSpeed) * baseAcceleration;
            jumpPower = (baseJumpPower + levelJumpPower * lv + a.baseJumpPowerAdd) * (1f + a.jumpPowerMultAdd);
            // The jump count is the base count alone in this stub, whereas the game adds extra
            // jumps from items.
            maxJumpCount = baseJumpCount;
            damage = (baseDamage + levelDamage * lv + a.baseDamageAdd) * (1f + a.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lv + a.critAdd;
            armor = baseArmor + levelArmor * lv + a.armorAdd;
            if (skillLocator)
            {
                float all = 1f + a.cooldownMultAdd;
                SetCooldownScale(skillLocator.primary, all * (1f + a.primaryCooldownMultAdd));
                SetCooldownScale(skillLocator.secondary, all * (1f + a.secondaryCooldownMultAdd));
                SetCooldownScale(skillLocator.utility, all * (1f + a.utilityCooldownMultAdd));
                SetCooldownScale(skillLocator.special, all * (1f + a.specialCooldownMultAdd));
            }
            // A raised maximum brings its difference in current health, as in the game.
            if (healthComponent && oldMax > 0f && maxHealth > oldMax && healthComponent.alive)
                healthComponent.health += maxHealth - oldMax;
            if (healthComponent) healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
            onRecalculateStats?.Invoke();
        }

        static void SetCooldownScale(GenericSkill s, float scale) { if (s) s.cooldownScale = Mathf.Max(0f, scale); }

        public void MarkAllStatsDirty() { statsDirty = true; }
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        // --- buffs ---
        public int GetBuffCount(BuffIndex i) => i >= 0 && (int)i < buffs.Length ? buffs[(int)i] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex i) => GetBuffCount(i) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex i, int count)
        {
            if (i < 0) return;
            if ((int)i >= buffs.Length) Array.Resize(ref buffs, (int)i + 1);
            count = Math.Max(0, count);
            int old = buffs[(int)i];
            if (old == count) return;
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (def && !def.canStack && count > 1) count = 1;
            buffs[(int)i] = count;
            if (old == 0 && count > 0 && def) onBuffFirstStackGained?.Invoke(this, def);
            if (old > 0 && count == 0 && def) onBuffFinalStackLost?.Invoke(this, def);
            RecalculateStats();
        }

        public void AddBuff(BuffIndex i) => SetBuffCount(i, GetBuffCount(i) + 1);
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex i) { if (HasBuff(i)) SetBuffCount(i, GetBuffCount(i) - 1); }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }

        // A non-stacking buff already timed gets its timer refreshed; otherwise one more timed stack.
        public void AddTimedBuff(BuffIndex i, float duration)
        {
            if (i < 0) return;
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (def && !def.canStack && HasBuff(i))
            {
                for (int k = 0; k < timedBuffs.Count; k++)
                {
                    if (timedBuffs[k].buffIndex != i) continue;
                    TimedBuff t = timedBuffs[k];
                    t.timer = Mathf.Max(t.timer, duration);
                    t.totalDuration = Mathf.Max(t.totalDuration, duration);
                    timedBuffs[k] = t;
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = i, timer = duration, totalDuration = duration });
            AddBuff(i);
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
        public void AddTimedBuffAuthority(BuffIndex i, float duration) => AddTimedBuff(i, duration);
        public void ClearTimedBuffs(BuffIndex i)
        {
            for (int k = timedBuffs.Count - 1; k >= 0; k--)
                if (timedBuffs[k].buffIndex == i) { timedBuffs.RemoveAt(k); RemoveBuff(i); }
        }
        public void ClearTimedBuffs(BuffDef def) { if (def) ClearTimedBuffs(def.buffIndex); }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public void OnTakeDamageServer(DamageReport report) { outOfCombatStopwatch = 0f; outOfDangerStopwatch = 0f; }
    }
}
