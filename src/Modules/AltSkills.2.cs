/*
 * Registers the alt kit on a body. Three variants are appended to the skill family of each of the
 * four standard slots, and a new Passive slot is added with its own variants. MakeSkill wraps
 * Skills.Create with the key-press and combat flags. AddVariant rebuilds a family's variant array,
 * attaching an unlockable and a viewable node to each entry. FizzCostSkillDef gates Fizz Shake on
 * Fizz buff stacks.
 */
using System;
using System.Collections.Generic;
using PepsimanMod.Components;
using PepsimanMod.States.Alt;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using EntityStates;

namespace PepsimanMod.Modules
{
    // Alt skill setup: three variants per slot plus a passive slot.
    public static class AltSkills
    {
        /// <summary>
        /// Variants are appended in call order after any already in each family, so this order is
        /// the order shown for each slot.
        /// </summary>
        public static void Register(GameObject bodyPrefab, SkillLocator locator)
        {
            // ---- Primary: Can Toss / Slam Dunk / Roundhouse ----
            AddVariant(locator.primary, "Primary",
                MakeSkill<SkillDef>("PEPSIMAN_CANTOSS", typeof(CanToss), "Weapon", 1, 0f,
                    EntityStates.InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoCanToss", false, false), "CanToss");
            AddVariant(locator.primary, "Primary",
                MakeSkill<SkillDef>("PEPSIMAN_SLAMDUNK", typeof(SlamDunk), "Weapon", 1, 4f,
                    EntityStates.InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoSlamDunk"), "SlamDunk");
            AddVariant(locator.primary, "Primary",
                MakeSkill<SkillDef>("PEPSIMAN_ROUNDHOUSE", typeof(RoundhouseRush), "Weapon", 1, 0f,
                    EntityStates.InterruptPriority.Skill, StaticValues.pepsiRed,
                    "icoRoundhouse", false, false), "Roundhouse");

            // ---- Secondary: Shoulder Charge / Fizz Shake / Lob ----
            AddVariant(locator.secondary, "Secondary",
                MakeSkill<SkillDef>("PEPSIMAN_CHARGE", typeof(ShoulderCharge), "Body", 1, 6f,
                    EntityStates.InterruptPriority.PrioritySkill, StaticValues.pepsiBlue,
                    "icoShoulderCharge"), "ShoulderCharge");
            // Fizz Shake needs at least 5 Fizz stacks on top of its 3-second recharge.
            var fizzShake = MakeSkill<FizzCostSkillDef>("PEPSIMAN_SHAKE", typeof(FizzShake), "Weapon", 1, 3f,
                EntityStates.InterruptPriority.Skill, StaticValues.pepsiBlue, "icoFizzShake");
            fizzShake.fizzCost = 5;
            AddVariant(locator.secondary, "Secondary", fizzShake, "FizzShake");
            AddVariant(locator.secondary, "Secondary",
                MakeSkill<SkillDef>("PEPSIMAN_LOB", typeof(Lob), "Weapon", 1, 3f,
                    EntityStates.InterruptPriority.Skill, StaticValues.pepsiBlue,
                    "icoLob"), "Lob");

            // ---- Utility: Hurdle / Truck Dodge (double charge) / Drink Break ----
            AddVariant(locator.utility, "Utility",
                MakeSkill<SkillDef>("PEPSIMAN_HURDLE", typeof(Hurdle), "Body", 1, 6f,
                    EntityStates.InterruptPriority.PrioritySkill, Color.white,
                    "icoHurdle"), "Hurdle");
            // Stock 2 gives Truck Dodge two charges, each refilling over 4 seconds.
            AddVariant(locator.utility, "Utility",
                MakeSkill<SkillDef>("PEPSIMAN_DODGE", typeof(TruckDodge), "Body", 2, 4f,
                    EntityStates.InterruptPriority.PrioritySkill, Color.white,
                    "icoTruckDodge"), "TruckDodge");
            AddVariant(locator.utility, "Utility",
                MakeSkill<SkillDef>("PEPSIMAN_DRINK", typeof(DrinkBreak), "Body", 1, 14f,
                    EntityStates.InterruptPriority.PrioritySkill, Color.white,
                    "icoDrinkBreak"), "DrinkBreak");

            // ---- Special: Barricade / Pepsi Rush / Pepsi Truck ----
            AddVariant(locator.special, "Special",
                MakeSkill<SkillDef>("PEPSIMAN_BARRICADE", typeof(VendingBarricade), "Weapon", 1, 18f,
                    EntityStates.InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoBarricade"), "Barricade");
            AddVariant(locator.special, "Special",
                MakeSkill<SkillDef>("PEPSIMAN_RUSH", typeof(PepsiRush), "Weapon", 1, 28f,
                    EntityStates.InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoPepsiRush"), "PepsiRush");
            AddVariant(locator.special, "Special",
                MakeSkill<SkillDef>("PEPSIMAN_TRUCK", typeof(PepsiTruckCall), "Weapon", 1, 30f,
                    EntityStates.InterruptPriority.PrioritySkill, StaticValues.pepsiRed,
                    "icoPepsiTruck"), "PepsiTruck");

            // ---- Passive: Collector / Hurdler ----
            var passiveDef = MakeSkill<SkillDef>("PEPSIMAN_PASSIVE", typeof(EntityStates.Idle), "Body", 1, 0f,
                EntityStates.InterruptPriority.Any, Color.white, "icoPassive", true);
            // The trailing true above is mustKeyPress, not passive, so the combat flag has to be
            // cleared here.
            passiveDef.isCombatSkill = false;
            var passive = Skills.AddSlot(bodyPrefab, "Passive", passiveDef);
            AddVariant(passive, "Passive",
                MakeSkill<SkillDef>("PEPSIMAN_PASSIVE_COLLECTOR", typeof(EntityStates.Idle), "Body", 1, 0f,
                    EntityStates.InterruptPriority.Any, Color.white, "icoCollector", true, true), "Collector");
            AddVariant(passive, "Passive",
                MakeSkill<SkillDef>("PEPSIMAN_PASSIVE_HURDLER", typeof(EntityStates.Idle), "Body", 1, 0f,
                    EntityStates.InterruptPriority.Any, Color.white, "icoHurdler", true, true), "Hurdler");
            // Turns off the locator's built-in passive entry, since the passive is now chosen
            // through the new slot.
            locator.passiveSkill.enabled = false;
        }

        private static T MakeSkill<T>(string token, Type state, string machine, int stock, float recharge,
            EntityStates.InterruptPriority priority, Color color, string icon,
            bool mustKeyPress = true, bool passive = false) where T : SkillDef
        {
            // The passive flag only clears isCombatSkill; every other setting comes from
            // Skills.Create.
            var def = Skills.Create<T>(token, state, machine, stock, recharge, priority, color, icon);
            def.mustKeyPress = mustKeyPress;
            if (passive) def.isCombatSkill = false;
            return def;
        }

        private static void AddVariant(GenericSkill slot, string slotName, SkillDef def, string unlockKey)
        {
            var family = slot.skillFamily;
            // The variants array cannot grow, so it is copied to a list, extended and written
            // back.
            var list = new List<SkillFamily.Variant>(family.variants);
            list.Add(new SkillFamily.Variant
            {
                skillDef = def,
                unlockableDef = Unlocks.For(unlockKey),
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
            });
            family.variants = list.ToArray();
        }

        /// <summary>
        /// Lists the twelve state types used by the non-passive variants; the passives use Idle, so
        /// it is not included.
        /// </summary>
        internal static readonly List<Type> entityStates = new List<Type>
        {
            typeof(CanToss), typeof(SlamDunk), typeof(RoundhouseRush),
            typeof(ShoulderCharge), typeof(FizzShake), typeof(Lob), typeof(Hurdle),
            typeof(TruckDodge), typeof(DrinkBreak), typeof(VendingBarricade),
            typeof(PepsiRush), typeof(PepsiTruckCall),
        };

        /// <summary>A skill-def that only reads ready while the body holds enough Fizz.</summary>
        public class FizzCostSkillDef : SkillDef
        {
            /// <summary>
            /// This is the number of Fizz buff stacks required; nothing in this class consumes
            /// them.
            /// </summary>
            public int fizzCost;

            /// <summary>
            /// Ready only when the base checks pass, a body exists and it holds at least fizzCost
            /// stacks. With a cost of 5, a body at 4 stacks is not ready.
            /// </summary>
            public override bool IsReady(GenericSkill skillSlot)
            {
                return base.IsReady(skillSlot) && skillSlot.characterBody &&
                       skillSlot.characterBody.GetBuffCount(Buffs.fizz) >= fizzCost;
            }

            /// <summary>
            /// Repeats the same stack check so the skill cannot run even when readiness was not
            /// asked first.
            /// </summary>
            public override bool CanExecute(GenericSkill skillSlot)
            {
                return base.CanExecute(skillSlot) && skillSlot.characterBody &&
                       skillSlot.characterBody.GetBuffCount(Buffs.fizz) >= fizzCost;
            }
        }
    }
}
