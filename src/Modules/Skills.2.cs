/*
 * Builds the Pepsiman skill kit on a body prefab. Init first destroys every GenericSkill already
 * on the prefab and turns on the passive display. It then creates four SkillDefs through Create
 * and binds each to its own GenericSkill slot through AddSlot. Last, it hands the SkillLocator to
 * AltSkills.Register. Create applies one shared set of stock, cooldown and interrupt defaults, and
 * Init then overrides only the fields each skill needs. Every def and family made along the way is
 * appended to the static lists, which are never cleared, so a second Init call would add a second
 * set.
 */
using EntityStates;
using PepsimanMod.States;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Skills
    {
        /// <summary>
        /// Every def returned by Create is appended here in creation order: primary, secondary,
        /// utility, special, then whatever AltSkills.Register creates through Create.
        /// </summary>
        internal static List<RoR2.Skills.SkillDef> skillDefs = new List<RoR2.Skills.SkillDef>();
        /// <summary>
        /// One family per AddSlot call, in the same order as the slots are added.
        /// </summary>
        internal static List<RoR2.Skills.SkillFamily> skillFamilies = new List<RoR2.Skills.SkillFamily>();

        /// <summary>
        /// The body must already carry a SkillLocator on its root object; without one, locator is
        /// null and the first passiveSkill assignment throws.
        /// </summary>
        public static void Init(GameObject bodyPrefab)
        {
            // Start from a blank kit: the inherited skills removed, then
            // the real ones added back.
            foreach (var existing in bodyPrefab.GetComponentsInChildren<GenericSkill>())
                GameObject.DestroyImmediate(existing);

            // GetComponent looks only at the root object, while the removal loop above searched
            // children too.
            var locator = bodyPrefab.GetComponent<SkillLocator>();

            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = "PEPSIMAN_PASSIVE_NAME";
            locator.passiveSkill.skillDescriptionToken = "PEPSIMAN_PASSIVE_DESCRIPTION";
            locator.passiveSkill.icon = Art.Icon("icoPassive", Color.white);

            // Primary: a three hit punch/punch/kick string.
            var primary = Create<PepsimanPrimarySkillDef>("PEPSIMAN_PRIMARY", typeof(Punch), "Weapon",
                stock: 1, recharge: 0.0f, priority: InterruptPriority.Any, iconColor: StaticValues.pepsiRed);
            primary.stepCount = 3;
            primary.stepGraceDuration = 0.35f;
            // With mustKeyPress off, holding the button keeps the combo going without a fresh
            // press for each hit.
            primary.mustKeyPress = false;
            // The slot must be added after the removal loop, or DestroyImmediate would delete it
            // along with the inherited ones.
            locator.primary = AddSlot(bodyPrefab, "Primary", primary);

            // Secondary: uppercut
            var secondary = Create<SkillDef>("PEPSIMAN_SECONDARY", typeof(States.Uppercut), "Weapon",
                stock: StaticValues.uppercutStocks, recharge: StaticValues.uppercutRecharge, priority: InterruptPriority.Skill, iconColor: StaticValues.pepsiBlue);
            secondary.mustKeyPress = true;
            locator.secondary = AddSlot(bodyPrefab, "Secondary", secondary);

            // Slide
            var utility = Create<SkillDef>("PEPSIMAN_UTILITY", typeof(States.Slide), "Body",
                stock: 1, recharge: StaticValues.slideCooldown, priority: InterruptPriority.Skill, iconColor: Color.white);
            utility.mustKeyPress = true;
            locator.utility = AddSlot(bodyPrefab, "Utility", utility);

            // Special: the cursor-aimed vending machine.
            var special = Create<SkillDef>("PEPSIMAN_SPECIAL", typeof(States.PepsiMachineAim), "Weapon",
                stock: 1, recharge: StaticValues.machineCooldown, priority: InterruptPriority.PrioritySkill, iconColor: StaticValues.pepsiRed);
            special.mustKeyPress = true;
            // Create left requiredStock at 1, so activation still needs a charge, but none is
            // taken when the aim state starts.
            special.stockToConsume = 0;
            // Cooldown starts when the skill ends.
            special.beginSkillCooldownOnSkillEnd = true;
            locator.special = AddSlot(bodyPrefab, "Special", special);

            // Runs last, once all four main slots and the passive exist on the locator.
            AltSkills.Register(bodyPrefab, locator);
        }

        /// <summary>
        /// Builds and records a SkillDef whose name tokens and icon are derived from token. When
        /// iconName is null, token must begin with "PEPSIMAN_" and have at least one more
        /// character; otherwise the Substring or index call throws. The defaults allow one use per
        /// charge, restock one charge per interval, start with a full stock, and never cancel or
        /// get cancelled by sprinting.
        /// </summary>
        internal static T Create<T>(string token, Type state, string machine, int stock,
            float recharge, InterruptPriority priority, Color iconColor, string iconName = null) where T : RoR2.Skills.SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();

            def.skillName = token + "_NAME";
            def.name = def.skillName;
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESCRIPTION";
            // Worked example: for "PEPSIMAN_PRIMARY" the part after the 9-character prefix is
            // "PRIMARY". Its first letter 'P' is kept, and the rest, "RIMARY", is lowercased,
            // giving "icoPrimary".
            def.icon = Art.Icon(iconName ?? ("ico" + token.Substring("PEPSIMAN_".Length)[0] +
                token.Substring("PEPSIMAN_".Length + 1).ToLower()), iconColor);
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;

            def.baseMaxStock = stock;
            def.baseRechargeInterval = recharge;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            // The skill starts with a full stock as soon as it is assigned to a slot.
            def.fullRestockOnAssign = true;
            def.interruptPriority = priority;
            def.isCombatSkill = true;
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = false;
            def.beginSkillCooldownOnSkillEnd = false;
            def.resetCooldownTimerOnUse = false;

            skillDefs.Add(def);
            return def;
        }

        /// <summary>
        /// Creates one skill slot holding a single fixed choice. It adds a GenericSkill to the
        /// prefab root, builds a one-variant SkillFamily around def, wires the family into the
        /// component and returns the component for the locator.
        /// </summary>
        internal static GenericSkill AddSlot(GameObject bodyPrefab, string slot, RoR2.Skills.SkillDef def)
        {
            // SkillLocator discovers slots through GenericSkill components, so each
            // slot needs its own.
            var generic = bodyPrefab.AddComponent<GenericSkill>();
            // The slot name, such as "PepsimanPrimary", differs for each slot value.
            generic.skillName = "Pepsiman" + slot;

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Pepsiman" + slot + "Family";
            family.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) }
            };
            // The family is assigned to the backing field directly on the prefab, before any
            // instance exists.
            generic._skillFamily = family;

            skillFamilies.Add(family);
            return generic;
        }
    }
}
