using PepsimanMod.Components;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PepsimanMod.Modules
{
    public class PepsimanPrimarySkillDef : SteppedSkillDef
    {
        // The combo window is not "skill cooldown" but a timed buff: the swing
        // may not repeat until the buff fades.
        public override bool IsReady(GenericSkill skillSlot)
        {
            // A slot with no body skips the buff check and falls back to the base readiness rule
            // alone.
            return base.IsReady(skillSlot)
                && (!skillSlot.characterBody || !skillSlot.characterBody.HasBuff(Buffs.comboCooldown));
        }
    }
}
