// Stand-in for the game's skill slots: SkillLocator (the body's four slots and passive) and GenericSkill
// (a slot: its family, base skill and overrides by priority, stock and recharge, execution via its SkillDef).
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public string keywordToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public GenericSkill FindSkill(string skillName)
        {
            foreach (GenericSkill s in GetComponents<GenericSkill>()) if (s.skillName == skillName) return s;
            return null;
        }
        public GenericSkill GetSkill(SkillSlot slot) => slot switch
        {
            SkillSlot.Primary => primary, SkillSlot.Secondary => secondary,
            SkillSlot.Utility => utility, SkillSlot.Special => special, _ => null,
        };
        public void ResetSkills()
        {
            foreach (GenericSkill s in GetComponents<GenericSkill>()) s.Reset();
        }
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        struct SkillOverride { public object source; public SkillDef skillDef; public SkillOverridePriority priority; }

        public string skillName;
        public SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;

        SkillDef _baseSkill, _skillDef;
        readonly List<SkillOverride> overrides = new List<SkillOverride>();
        bool initialized;

        public SkillDef baseSkill { get { Init(); return _baseSkill; } }
        public SkillDef skillDef { get { Init(); return _skillDef; } }
        public CharacterBody characterBody { get; private set; }
        EntityStateMachine _stateMachine;
        public EntityStateMachine stateMachine
        {
            get
            {
                if (!_stateMachine && _skillDef) _stateMachine = EntityStateMachine.FindByCustomName(gameObject, _skillDef.activationStateMachineName);
                return _stateMachine;
            }
        }
        public SkillDef.BaseSkillInstanceData skillInstanceData { get; set; }

        public int stock;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;
        public int bonusStockFromBody;
        public int maxStock { get; private set; } = 1;

        public float baseRechargeInterval => _skillDef ? _skillDef.GetRechargeInterval(this) : 0f;
        public float finalRechargeInterval
        {
            get
            {
                float b = baseRechargeInterval;
                return b <= 0f ? 0f : Mathf.Min(b, Mathf.Max(0.5f, b * cooldownScale - flatCooldownReduction));
            }
        }
        public float cooldownRemaining => stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch;
        public int rechargeStock => _skillDef ? _skillDef.GetRechargeStock(this) : 1;
        public bool isCombatSkill => _skillDef && _skillDef.isCombatSkill;
        public bool mustKeyPress => _skillDef && _skillDef.mustKeyPress;
        public string skillNameToken => _skillDef ? _skillDef.skillNameToken : "";
        public string skillDescriptionToken => _skillDef ? _skillDef.skillDescriptionToken : "";
        public Sprite icon => _skillDef ? _skillDef.icon : null;

        void Awake() { Init(); }

        // The family's default variant is the base skill until the loadout or a caller sets another.
        void Init()
        {
            if (initialized) return;
            characterBody = GetComponent<CharacterBody>();
            if (!_skillFamily && !_baseSkill) return;
            initialized = true;
            if (!_baseSkill) _baseSkill = defaultSkillDef;
            Refresh();
        }

        void FixedUpdate()
        {
            Init();
            if (_skillDef) _skillDef.OnFixedUpdate(this);
        }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            initialized = true;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            _baseSkill = newSkillDef;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            Init();
            foreach (SkillOverride o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            Init();
            int i = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (i < 0) return;
            overrides.RemoveAt(i);
            Refresh();
        }

        public bool HasSkillOverrideOfPriority(SkillOverridePriority priority) => overrides.Exists(o => o.priority == priority);

        // The current def: the highest-priority override (the latest among equals), else the base skill.
        void Refresh()
        {
            SkillDef next = _baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            bool any = false;
            foreach (SkillOverride o in overrides)
                if (!any || o.priority >= best) { next = o.skillDef; best = o.priority; any = true; }
            if (next == _skillDef) return;
            if (_skillDef) _skillDef.OnUnassigned(this);
            _skillDef = next;
            skillInstanceData = null;
            _stateMachine = null;
            if (!_skillDef) { maxStock = 0; stock = 0; return; }
            skillInstanceData = _skillDef.OnAssigned(this);
            maxStock = _skillDef.GetMaxStock(this) + bonusStockFromBody;
            rechargeStopwatch = 0f;
            if (_skillDef.fullRestockOnAssign) stock = maxStock;
            else stock = Mathf.Min(stock, maxStock);
        }

        public void RecalculateMaxStock()
        {
            maxStock = _skillDef ? _skillDef.GetMaxStock(this) + bonusStockFromBody : 0;
            if (stock > maxStock) stock = maxStock;
        }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch >= interval)
            {
                rechargeStopwatch -= interval;
                stock = Mathf.Min(maxStock, stock + rechargeStock);
                if (stock >= maxStock) rechargeStopwatch = 0f;
            }
        }

        public void DeductStock(int count) { stock = Mathf.Max(0, stock - count); }
        public void AddOneStock() { stock = Mathf.Min(maxStock, stock + 1); }
        public void Reset() { stock = maxStock; rechargeStopwatch = 0f; }

        public bool IsReady() { Init(); return _skillDef && _skillDef.IsReady(this); }
        public bool CanExecute() { Init(); return _skillDef && _skillDef.CanExecute(this); }
        public bool ExecuteIfReady()
        {
            Init();
            if (!CanExecute()) return false;
            _skillDef.OnExecute(this);
            return true;
        }
    }
}
