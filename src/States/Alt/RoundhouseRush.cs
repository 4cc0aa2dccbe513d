/*
 * A kick that drives the body about 1.4 units forward over the first 45% of its
 * attack-speed-scaled duration. It strikes once around the core at 30%, and from 60% any state may
 * interrupt it.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Brawler — Roundhouse Rush: forward-driving spinning kick (grants Barrier).</summary>
    public class RoundhouseRush : BaseSkillState, IPepsimanClip
    {
        private float duration;
        private bool fired;
        private Vector3 dir;

        public string ClipName => "Kick";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1.5 the duration is 0.4 s: the hit lands at 0.12 s, the drive stops
            // at 0.18 s, and the kick can be cancelled from 0.24 s.
            duration = 0.6f / attackSpeedStat;
            dir = AltUtil.FlatAim(this);
            // Aim mode lasts 0.5 s past the kick.
            StartAimMode(0.5f + duration);
            characterBody.outOfCombatStopwatch = 0f;
            if (characterDirection) characterDirection.forward = dir;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Each tick adds 1.4 × dt ÷ window to rootMotion, so the drive totals about 1.4 units
            // whatever the duration.
            if (isAuthority && characterMotor && fixedAge < duration * 0.45f)
                characterMotor.rootMotion += dir * (1.4f * Time.fixedDeltaTime / (duration * 0.45f));

            if (!fired && fixedAge >= duration * 0.3f)
            {
                fired = true;
                Sfx.Play("kick_swing", characterBody);
                if (NetworkServer.active)
                    Melee.Strike(characterBody, characterBody.corePosition, 4.6f, new Melee.Hit
                    {
                        damageCoefficient = 3.4f, fizzPerHit = 1f, carryDuration = 0f,
                        grantBarrier = true, force = 1800f
                    });
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() =>
            fixedAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.Skill;
    }
}
