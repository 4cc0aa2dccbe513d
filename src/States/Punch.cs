/*
 * A three-step melee combo driven by a stepped skill. SetStep chooses the step, and step modulo 3
 * picks the left punch, right punch or kick. On the server the swing parries projectiles between
 * 5% and 80% of its duration, from a per-swing Fizz budget, and deals its single strike at 40%.
 * When the kick step exits, the authority adds a short combo cooldown buff.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States
{
    /// <summary>
    /// Three-step combo ("stepped" skill): left punch, right punch, kick.
    /// </summary>
    public class Punch : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        private const float fireFraction = 0.4f;

        private int step;
        private float duration;
        private bool fired;
        private Vector3 dir;
        /// <summary>
        /// Reset to ParryFizzCap on each swing. Parry.Sweep spends it through the ref argument.
        /// </summary>
        private float parryFizzLeft;    // parry Fizz budget of this swing

        public void SetStep(int i) => step = i;
        /// <summary>
        /// Modulo 3 repeats the pattern, so step 5 is a kick and step 3 is a left punch.
        /// </summary>
        public bool IsKick => step % 3 == 2;
        public string Clip => step % 3 == 0 ? "PunchL" : step % 3 == 1 ? "PunchR" : "Kick";

        public float Duration => duration;

        /// <summary>Clip length that makes this step's impact land exactly at fireFraction.</summary>
        public float ClipFitSeconds => duration * fireFraction / (IsKick ? 0.5f : 0.33f);

        public override void OnEnter()
        {
            base.OnEnter();
            // With base 0.5 s and attack speed 1.25 the swing lasts 0.4 s.
            duration = StaticValues.punchBaseDuration / attackSpeedStat;
            StartAimMode(StaticValues.punchBaseDuration + duration);
            characterBody.outOfCombatStopwatch = 0f;    // combat music

            // strike along the flattened aim direction and turn the model to face it
            Ray aim = GetAimRay();
            dir = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
            // A vertical aim flattens to zero, so the character's current facing is used instead.
            if (dir == Vector3.zero) dir = characterDirection ? characterDirection.forward : transform.forward;
            if (characterDirection) characterDirection.forward = dir;

            parryFizzLeft = PepsimanPlugin.ParryFizzCap;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // passive parry during most of the swing
            if (NetworkServer.active
                && fixedAge >= duration * 0.05f && fixedAge <= duration * 0.8f)
            {
                // The parry sphere is centred ParryForward ahead of the core, with the kick radius
                // or the punch radius depending on the step.
                Parry.Sweep(characterBody, characterBody.corePosition + dir * PepsimanPlugin.ParryForward,
                    IsKick ? PepsimanPlugin.ParryKickRadius : PepsimanPlugin.ParryRadius, ref parryFizzLeft);
            }

            // Runs once per swing. With a 0.4 s swing the strike lands at 0.16 s.
            if (!fired && fixedAge >= duration * fireFraction)
            {
                fired = true;
                Sfx.Play(IsKick ? "kick_swing" : "punch_swing", characterBody, 0.9f, 0.06f, 0f);

                if (NetworkServer.active)
                {
                    // The strike sphere is fixed at 1.7 m ahead, radius 3.1 for the kick and 2.7
                    // for punches, apart from the parry settings.
                    Melee.Strike(characterBody, characterBody.corePosition + dir * 1.7f, IsKick ? 3.1f : 2.7f, new Melee.Hit
                    {
                        damageCoefficient = IsKick ? StaticValues.kickDamage : StaticValues.punchDamage,
                        fizzPerHit = 1f,
                        carryDuration = StaticValues.carryDuration,
                        holdAir = true,
                        grantBarrier = true,
                        verticalAssist = true,
                        force = 0f
                    });
                }
            }

            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // short cooldown once the kick ends the combo
            if (IsKick && isAuthority && characterBody)
                characterBody.AddTimedBuffAuthority(Buffs.comboCooldown.buffIndex, StaticValues.comboCooldown);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // After 60% of the swing anything may interrupt, which allows chaining. With a 0.4 s
            // swing that is after 0.24 s.
            return fixedAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.Skill;
        }
    }
}
