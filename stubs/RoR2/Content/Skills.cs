// Stand-in for the game's skill definitions (RoR2.Skills: SkillDef, SteppedSkillDef, SkillFamily, SkillCatalog):
// readiness by stock, execution that puts the activation state on the slot's named state machine, combo steps.
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool forceSprintDuringState;

        public int skillIndex { get; set; } = -1;

        public class BaseSkillInstanceData { }

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
        public virtual int GetRechargeStock(GenericSkill skillSlot) => rechargeStock;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            if (!IsReady(skillSlot) || !machine || machine.HasPendingState() || !machine.CanInterruptState(interruptPriority))
                return false;
            BuffDef disable = DLC2Content.Buffs.DisableAllSkills;
            return !(isCombatSkill && skillSlot.characterBody && disable.buffIndex != BuffIndex.None
                     && skillSlot.characterBody.HasBuff(disable));
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState);
            if (state is ISkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        // The cooldown runs every step, except (beginSkillCooldownOnSkillEnd) while the state this slot started still runs.
        public virtual void OnFixedUpdate(GenericSkill skillSlot)
        {
            if (beginSkillCooldownOnSkillEnd && IsStateRunning(skillSlot)) return;
            skillSlot.RunRecharge(Time.fixedDeltaTime);
        }

        protected static bool IsStateRunning(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            if (!machine) return false;
            EntityState current = machine.nextState ?? machine.state;
            return current is ISkillState s && s.activatorSkillSlot == skillSlot;
        }
    }

    public class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
        public bool resetStepsOnIdle;

        public interface IStepSetter
        {
            void SetStep(int i);
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public int step;
            public float stepResetTimer;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter && skillSlot.skillInstanceData is InstanceData data) setter.SetStep(data.step);
            return state;
        }

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            data.step++;
            if (data.step >= stepCount) data.step = 0;
            data.stepResetTimer = 0f;
        }

        // While the slot could fire but is not used, the combo returns to its first step after the grace time.
        public override void OnFixedUpdate(GenericSkill skillSlot)
        {
            base.OnFixedUpdate(skillSlot);
            if (!(skillSlot.skillInstanceData is InstanceData data)) return;
            if (CanExecute(skillSlot)) data.stepResetTimer += Time.fixedDeltaTime;
            else data.stepResetTimer = 0f;
            if (data.stepResetTimer > stepGraceDuration) data.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public int catalogIndex { get; set; } = -1;

        /// <summary>
        /// Gives null when variants is null or defaultVariantIndex is past its end, whereas the
        /// game's SkillFamily indexes the array directly and so throws in those cases.
        /// </summary>
        public SkillDef defaultSkillDef =>
            variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }

    public static class SkillCatalog
    {
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();

        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;
        public static IEnumerable<SkillFamily> allSkillFamilies => skillFamilies;
        public static int skillCount => skillDefs.Count;

        public static SkillDef GetSkillDef(int skillDefIndex) =>
            skillDefIndex >= 0 && skillDefIndex < skillDefs.Count ? skillDefs[skillDefIndex] : null;

        public static SkillFamily GetSkillFamily(int skillFamilyIndex) =>
            skillFamilyIndex >= 0 && skillFamilyIndex < skillFamilies.Count ? skillFamilies[skillFamilyIndex] : null;

        public static int FindSkillIndexByName(string skillName)
        {
            for (int i = 0; i < skillDefs.Count; i++)
                if (skillDefs[i] && skillDefs[i].skillName == skillName) return i;
            return -1;
        }

        internal static void Build(IEnumerable<SkillDef> defs, IEnumerable<SkillFamily> families)
        {
            skillDefs.Clear();
            skillFamilies.Clear();
            foreach (SkillDef def in defs)
            {
                if (!def || skillDefs.Contains(def)) continue;
                def.skillIndex = skillDefs.Count;
                skillDefs.Add(def);
            }
            foreach (SkillFamily family in families)
            {
                if (!family || skillFamilies.Contains(family)) continue;
                family.catalogIndex = skillFamilies.Count;
                skillFamilies.Add(family);
            }
        }
    }
}

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent;
            public readonly List<Node> children = new List<Node>();

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
                parent?.children.Add(this);
            }

            public string fullName => parent == null ? name : parent.fullName + "/" + name;
        }
    }
}
