/*
 * Builds the skill setup for a body prefab. It removes the prefab's existing GenericSkill
 * components, fills in the SkillLocator's passive entry, and then makes one SkillDef for each of
 * the four slots through Create. Each def is attached to a new GenericSkill through AddSlot.
 * Create applies shared defaults and records each def in skillDefs, and slot-specific fields are
 * set only after it returns, since Create would otherwise reset them. AddSlot wraps each def in a
 * one-variant SkillFamily recorded in skillFamilies. AltSkills.Register runs last, once the
 * locator holds all four slots.
 */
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
        /// Create appends every def it makes here, and AddSlot appends every family to the list
        /// below. Nothing in this file clears either list, so each call to Init adds another full
        /// set.
        /// </summary>
        internal static List<SkillDef> skillDefs = new List<SkillDef>();
        internal static List<SkillFamily> skillFamilies = new List<SkillFamily>();

        /// <summary>
        /// The old GenericSkill components must be gone before AddSlot adds the new ones. Otherwise
        /// the prefab would carry both sets. DestroyImmediate removes them at once instead of at
        /// frame end.
        /// </summary>
        public static void Init(GameObject bodyPrefab)
        {
            //remove any preexisting skills
            foreach (GenericSkill existing in bodyPrefab.GetComponentsInChildren<GenericSkill>())
                UnityEngine.Object.DestroyImmediate(existing);

            // This assumes the prefab already has a SkillLocator. Without one, loc is null and the
            // passive lines below throw.
            SkillLocator loc = bodyPrefab.GetComponent<SkillLocator>();

            //passive
            loc.passiveSkill.enabled = true;
            loc.passiveSkill.skillNameToken = "PEPSIMAN_PASSIVE_NAME";
            loc.passiveSkill.skillDescriptionToken = "PEPSIMAN_PASSIVE_DESCRIPTION";
            loc.passiveSkill.icon = Art.Icon("icoPassive", Color.white);

            //primary: punch / punch / kick, 3 steps
            PepsimanPrimarySkillDef primary = Create<PepsimanPrimarySkillDef>(
                "PEPSIMAN_PRIMARY", typeof(States.Punch), "Weapon", 1, 0f,
                EntityStates.InterruptPriority.Any, StaticValues.pepsiRed);
            primary.stepCount = 3;
            primary.stepGraceDuration = 0.35f;
            // With mustKeyPress false, holding the button keeps firing the combo. The other three
            // slots set it true, so each activation needs a fresh press.
            primary.mustKeyPress = false;
            loc.primary = AddSlot(bodyPrefab, "Primary", primary);

            //secondary: uppercut, 2 charges
            SkillDef secondary = Create<SkillDef>(
                "PEPSIMAN_SECONDARY", typeof(States.Uppercut), "Weapon", StaticValues.uppercutStocks, StaticValues.uppercutRecharge,
                EntityStates.InterruptPriority.Skill, StaticValues.pepsiBlue);
            secondary.mustKeyPress = true;
            loc.secondary = AddSlot(bodyPrefab, "Secondary", secondary);

            //utility: slide
            SkillDef utility = Create<SkillDef>(
                "PEPSIMAN_UTILITY", typeof(States.Slide), "Body", 1, StaticValues.slideCooldown,
                EntityStates.InterruptPriority.Skill, Color.white);
            utility.mustKeyPress = true;
            loc.utility = AddSlot(bodyPrefab, "Utility", utility);

            //special: pepsi machine
            SkillDef special = Create<SkillDef>(
                "PEPSIMAN_SPECIAL", typeof(States.PepsiMachineAim), "Weapon", 1, StaticValues.machineCooldown,
                EntityStates.InterruptPriority.PrioritySkill, StaticValues.pepsiRed);
            special.mustKeyPress = true;
            // These two lines override Create's defaults. Activation spends no stock, and the
            // machineCooldown recharge starts only when the state ends, not when it begins.
            special.stockToConsume = 0;
            special.beginSkillCooldownOnSkillEnd = true;
            loc.special = AddSlot(bodyPrefab, "Special", special);
            // Slot 0 of Scepter.baseDefs holds this exact special def instance.
            Scepter.baseDefs[0] = special;

            AltSkills.Register(bodyPrefab, loc);
        }

        /// <summary>
        /// Builds a def of type T from a token prefix. For example, PEPSIMAN_SECONDARY gives
        /// PEPSIMAN_SECONDARY_NAME and PEPSIMAN_SECONDARY_DESCRIPTION, and word is SECONDARY, so
        /// the icon is icoSecondary unless iconName is passed. Only the prefix's length is used, so
        /// the token must be longer than nine characters or Substring or word[0] throws.
        /// </summary>
        internal static T Create<T>(string token, Type state, string machine, int stock, float recharge,
            EntityStates.InterruptPriority priority, Color iconColor, string iconName = null) where T : SkillDef
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.skillName = token + "_NAME";
            def.name = def.skillName;
            def.skillNameToken = token + "_NAME";
            def.skillDescriptionToken = token + "_DESCRIPTION";
            string word = token.Substring("PEPSIMAN_".Length);
            def.icon = Art.Icon(iconName ?? ("ico" + word[0] + word.Substring(1).ToLower()), iconColor);
            def.activationState = new EntityStates.SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseMaxStock = stock;
            def.baseRechargeInterval = recharge;
            // These defaults are one stock regained per recharge, one stock required and one spent
            // per use. fullRestockOnAssign fills to baseMaxStock whenever the def is assigned.
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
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
        /// Adds a GenericSkill named from the slot, such as PepsimanPrimary, with a family named
        /// PepsimanPrimaryFamily whose only variant is def. The variant's viewable node is keyed on
        /// the def's name token. The family is assigned through the _skillFamily field directly.
        /// </summary>
        internal static GenericSkill AddSlot(GameObject bodyPrefab, string slot, SkillDef def)
        {
            GenericSkill generic = bodyPrefab.AddComponent<GenericSkill>();
            generic.skillName = "Pepsiman" + slot;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "Pepsiman" + slot + "Family";
            family.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null) }
            };
            generic._skillFamily = family;
            skillFamilies.Add(family);
            return generic;
        }
    }
}
