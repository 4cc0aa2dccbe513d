using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using PepsimanMod.States;
using PepsimanMod.States.Alt;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Building blocks of the alt pack. Attacks, secondaries, utilities and specials are added as
    /// variants to the body's existing slots; the passives and the perks each get a slot of their own.
    /// </summary>
    public static class AltSkills
    {
        /// <summary>Registers every ability and adds each one to its slot.</summary>
        public static void Register(GameObject bodyPrefab, SkillLocator locator)
        {
            // With key press turned off, holding the button keeps the attack going.
            Add(locator.primary, "Primary",
                Make<SkillDef>("PEPSIMAN_CANTOSS", typeof(CanToss), "Weapon", 1, 0, InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoCanToss", false), "CanToss");
            Add(locator.primary, "Primary",
                Make<SkillDef>("PEPSIMAN_SLAMDUNK", typeof(SlamDunk), "Weapon", 1, 4f, InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoSlamDunk"), "SlamDunk");
            Add(locator.primary, "Primary",
                Make<SkillDef>("PEPSIMAN_ROUNDHOUSE", typeof(RoundhouseRush), "Weapon", 1, 0, InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoRoundhouse", false), "Roundhouse");

            // FizzShake needs enough Fizz on top of its normal stock and recharge.
            Add(locator.secondary, "Secondary",
                Make<SkillDef>("PEPSIMAN_CHARGE", typeof(ShoulderCharge), "Body", 1, 6f, InterruptPriority.PrioritySkill, StaticValues.pepsiBlue,
                    "icoShoulderCharge"), "ShoulderCharge");
            // It is built as the Fizz subclass so that its ready and execute checks apply to this
            // variant.
            FizzCostSkillDef fizzShake = Make<FizzCostSkillDef>("PEPSIMAN_SHAKE", typeof(FizzShake), "Weapon", 1, 3f, InterruptPriority.Skill,
                StaticValues.pepsiBlue, "icoFizzShake");
            // FizzShake is only usable while the body holds 5 or more Fizz stacks.
            fizzShake.fizzCost = 5;
            Add(locator.secondary, "Secondary", fizzShake, "FizzShake");
            Add(locator.secondary, "Secondary",
                Make<SkillDef>("PEPSIMAN_LOB", typeof(Lob), "Weapon", 1, 4f, InterruptPriority.Skill, StaticValues.pepsiBlue,
                    "icoLob"), "Lob");

            Add(locator.utility, "Utility",
                Make<SkillDef>("PEPSIMAN_HURDLE", typeof(Hurdle), "Body", 1, 6f, InterruptPriority.PrioritySkill, Color.white,
                    "icoHurdle"), "Hurdle");
            Add(locator.utility, "Utility",
                Make<SkillDef>("PEPSIMAN_DODGE", typeof(TruckDodge), "Body", 2, 4f, InterruptPriority.PrioritySkill, Color.white,
                    "icoTruckDodge"), "TruckDodge");
            Add(locator.utility, "Utility",
                Make<SkillDef>("PEPSIMAN_DRINK", typeof(DrinkBreak), "Body", 1, 14f, InterruptPriority.PrioritySkill, Color.white,
                    "icoDrinkBreak"), "DrinkBreak");

            Add(locator.special, "Special",
                Make<SkillDef>("PEPSIMAN_BARRICADE", typeof(VendingBarricade), "Weapon", 1, 18f, InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoBarricade"), "Barricade");
            Add(locator.special, "Special",
                Make<SkillDef>("PEPSIMAN_RUSH", typeof(PepsiRush), "Weapon", 1, 28f, InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoPepsiRush"), "PepsiRush");
            Add(locator.special, "Special",
                Make<SkillDef>("PEPSIMAN_TRUCK", typeof(PepsiTruckCall), "Weapon", 1, 30f, InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoPepsiTruck"), "PepsiTruck");

            // The passives share a slot of their own; none of them is a combat skill.
            SkillDef passive = Make<SkillDef>("PEPSIMAN_PASSIVE", typeof(EntityStates.Idle), "Body", 1, 0, InterruptPriority.Any,
                Color.white, "icoPassive", true, true);
            passive.isCombatSkill = false;
            // The passive given to the new slot is its first variant. Collector and Hurdler are
            // added after it.
            GenericSkill passiveSlot = Skills.AddSlot(bodyPrefab, "Passive", passive);
            Add(passiveSlot, "Passive",
                Make<SkillDef>("PEPSIMAN_PASSIVE_COLLECTOR", typeof(EntityStates.Idle), "Body", 1, 0, InterruptPriority.Any, Color.white,
                    "icoCollector", true, true), "Collector");
            Add(passiveSlot, "Passive",
                Make<SkillDef>("PEPSIMAN_PASSIVE_HURDLER", typeof(EntityStates.Idle), "Body", 1, 0, InterruptPriority.Any, Color.white,
                    "icoHurdler", true, true), "Hurdler");

            // Hide the vanilla passive now that we have our own passive slot.
            locator.passiveSkill.enabled = false;

            // Scepter upgrade wiring: the base pack is already assembled above, so find each special
            // by its skill name and build its scepter form next to it.
            foreach (SkillFamily.Variant variant in locator.special.skillFamily.variants)
                switch (variant.skillDef.skillName)
                {
                    // This runs after the specials are added and before the Upgrade calls. A
                    // special is matched only by its exact skill name, and a name that matches no
                    // case leaves its base entry unset.
                    case "PEPSIMAN_BARRICADE_NAME": Scepter.baseDefs[(int)ScepterKind.Barricade] = variant.skillDef; break;
                    case "PEPSIMAN_RUSH_NAME": Scepter.baseDefs[(int)ScepterKind.Rush] = variant.skillDef; break;
                    case "PEPSIMAN_TRUCK_NAME": Scepter.baseDefs[(int)ScepterKind.Truck] = variant.skillDef; break;
                }
            Upgrade(ScepterKind.Machine, "PEPSIMAN_SCEPTER_MACHINE", typeof(PepsiMachineAim), ScepterValues.machineCooldown,
                "icoVendingApocalypse");
            Upgrade(ScepterKind.Barricade, "PEPSIMAN_SCEPTER_BARRICADE", typeof(VendingBarricade), ScepterValues.dispenserCooldown,
                "icoFortifiedDispenser");
            Upgrade(ScepterKind.Rush, "PEPSIMAN_SCEPTER_RUSH", typeof(PepsiRush), ScepterValues.overdriveCooldown,
                "icoPepsiOverdrive");
            Upgrade(ScepterKind.Truck, "PEPSIMAN_SCEPTER_TRUCK", typeof(PepsiTruckCall), ScepterValues.convoyCooldown,
                "icoPepsiConvoy");

            // The two perks share a slot of their own.
            SkillDef allInPassive = Make<SkillDef>("PEPSIMAN_PERK_ALLIN", typeof(EntityStates.Idle), "Body", 1, 0, InterruptPriority.Any,
                StaticValues.pepsiRed, "icoAllIn", true, true);
            // All In seeds the new perk slot, and Hit and Run is added after it.
            Add(Skills.AddSlot(bodyPrefab, "Perk", allInPassive), "Perk",
                Make<SkillDef>("PEPSIMAN_PERK_HITRUN", typeof(EntityStates.Idle), "Body", 1, 0, InterruptPriority.Any,
                    StaticValues.pepsiBlue, "icoHitRun", true, true), "HitAndRun");
        }

        /// <summary>Builds the scepter form of one special, taking stock use and cooldown timing from its base def.</summary>
        private static void Upgrade(ScepterKind kind, string token, System.Type state, float cooldown, string icon)
        {
            SkillDef baseDef = Scepter.baseDefs[(int)kind];
            // SkillDef is a Unity object, so this check fails on null as well as on a destroyed
            // def. A kind with no base def gets no scepter form, and its upgraded entry keeps its
            // old value.
            if (!baseDef) return;
            // Scepter forms always have one stock, their own cooldown and a gold tint.
            SkillDef def = Make<SkillDef>(token, state, "Weapon", 1, cooldown, InterruptPriority.PrioritySkill, new Color(1f, 0.82f, 0.25f), icon);
            // Stock use and cooldown start are copied from the base def, so the scepter form
            // spends charges and starts its cooldown the same way the plain special does.
            def.stockToConsume = baseDef.stockToConsume;
            def.beginSkillCooldownOnSkillEnd = baseDef.beginSkillCooldownOnSkillEnd;
            Scepter.upgradedDefs[(int)kind] = def;
        }

        /// <summary>Shared def setup — key press required by default, passive variants opt out of combat too.</summary>
        private static T Make<T>(string token, System.Type state, string machine, int stock, float recharge, InterruptPriority priority,
            Color color, string icon, bool mustKeyPress = true, bool passive = false) where T : SkillDef
        {
            T def = Skills.Create<T>(token, state, machine, stock, recharge, priority, color, icon);
            // This value is set after creation, so it overrides whatever Create gave the def.
            def.mustKeyPress = mustKeyPress;
            // Only passive variants are changed here. Other defs keep the combat flag from Create.
            if (passive) def.isCombatSkill = false;
            return def;
        }

        /// <summary>Appends the def to its slot's family with its own unlock.</summary>
        private static void Add(GenericSkill slot, string slotName, SkillDef def, string unlockKey)
        {
            // Add it to this slot's rotation. The vanilla slot count stays untouched.
            SkillFamily family = slot.skillFamily;
            // The variants array is copied and then extended, so existing variants keep their
            // order and indices. Each call puts its def last, in call order.
            List<SkillFamily.Variant> variants = new(family.variants)
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = Unlocks.For(unlockKey),
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null),
                }
            };
            // The family holds an array, so the grown list has to be written back as a new array.
            family.variants = variants.ToArray();
        }

        /// <summary>Every custom state type of the alt pack.</summary>
        internal static readonly List<System.Type> entityStates = new()
        {
            typeof(CanToss), typeof(SlamDunk), typeof(RoundhouseRush), typeof(ShoulderCharge), typeof(FizzShake), typeof(Lob),
            typeof(Hurdle), typeof(TruckDodge), typeof(DrinkBreak), typeof(VendingBarricade), typeof(PepsiRush), typeof(PepsiTruckCall),
        };

        /// <summary>A skill def that is only ready while the body holds at least its Fizz cost.</summary>
        public class FizzCostSkillDef : SkillDef
        {
            public int fizzCost;

            public override bool IsReady(GenericSkill skillSlot)
            {
                // If the slot has no body, the skill is not ready. With a Fizz cost of 5, the
                // skill needs at least 5 Fizz stacks.
                return base.IsReady(skillSlot) && skillSlot.characterBody
                       && skillSlot.characterBody.GetBuffCount(Buffs.fizz) >= fizzCost;
            }

            public override bool CanExecute(GenericSkill skillSlot)
            {
                // This repeats the readiness check, so a press is refused whenever the Fizz stacks
                // are below the cost, even if readiness was checked earlier.
                return base.CanExecute(skillSlot) && skillSlot.characterBody
                       && skillSlot.characterBody.GetBuffCount(Buffs.fizz) >= fizzCost;
            }
        }
    }
}
