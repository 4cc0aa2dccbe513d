using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Reads Pepsiman's Perk and Passive slot variants off a body.
    public static class AltPassive
    {
        public const string PerkSlotName = "PepsimanPerk";
        public const string SkillSlotName = "PepsimanPassive";

        // Reads the Perk slot's variant off the owner body; anything but
        // Hit and Run counts as All In.
        public static PerkKind PerkOf(CharacterBody body)
        {
            if (!body)
                return PerkKind.AllIn;
            // GetComponents fills the shared scratch list in place, so neither method may run
            // inside the other. The list is cleared after use so no components stay referenced.
            body.GetComponents(scratch);
            var kind = PerkKind.AllIn;
            for (int i = 0; i < scratch.Count; i++)
            {
                var skill = scratch[i];
                if (skill.skillName != PerkSlotName || !skill.skillDef)
                    continue;
                // Matched by the skill name token, so a renamed token reads as All In. If several
                // slots match, the last one decides.
                if (skill.skillDef.skillName == "PEPSIMAN_PERK_HITRUN_NAME")
                    kind = PerkKind.HitAndRun;
            }
            scratch.Clear();
            return kind;
        }

        // Reads the Passive slot's variant off the owner body; an unknown or
        // missing variant falls back to the original passive.
        public static PassiveKind Of(CharacterBody body)
        {
            if (!body)
                return PassiveKind.NeverStops;
            body.GetComponents(scratch);
            var kind = PassiveKind.NeverStops;
            for (int i = 0; i < scratch.Count; i++)
            {
                var skill = scratch[i];
                if (skill.skillName != SkillSlotName || !skill.skillDef)
                    continue;
                switch (skill.skillDef.skillName)
                {
                    case "PEPSIMAN_PASSIVE_COLLECTOR_NAME": kind = PassiveKind.CanCollector; break;
                    case "PEPSIMAN_PASSIVE_HURDLER_NAME": kind = PassiveKind.Hurdler; break;
                }
            }
            scratch.Clear();
            return kind;
        }

        /// <summary>
        /// Reused across calls to avoid allocating a list per read.
        /// </summary>
        static readonly List<GenericSkill> scratch = new List<GenericSkill>(8);
    }
}
