/*
 * Dash skill that drives horizontal velocity along one heading fixed on entry. Speed holds for the
 * first half, then eases to 55%. A server-side strike fires every 0.1 s, with one hit set and one
 * barrier budget kept for the whole slide. On exit the server reports how many targets were hit.
 */
using EntityStates;
using System.Collections.Generic;
using UnityEngine;
using PepsimanMod.Components;
using PepsimanMod.Modules;

namespace PepsimanMod.States
{
    // dash along the input / where you're looking, hurting and stunning as it goes
    public class Slide : BaseState
    {
        const float tickInterval = 0.1f;

        Vector3 dir;
        float speed;
        /// <summary>
        /// Shared by all ticks of one slide; its count is what RaiseSlideEnded receives.
        /// </summary>
        readonly HashSet<RoR2.HealthComponent> hitSet = new HashSet<RoR2.HealthComponent>();
        /// <summary>
        /// Barrier is capped at slideBarrierCap (0.12) across the whole slide rather than per tick.
        /// </summary>
        readonly Melee.BarrierBudget barrierBudget = new Melee.BarrierBudget(StaticValues.slideBarrierCap);
        /// <summary>
        /// Starts at 0, so the first strike comes on the first server tick.
        /// </summary>
        float tickTimer;

        public override void OnEnter()
        {
            base.OnEnter();

            // aim + input is the slide heading, explicitly (look-forward-while-walking-sideways breaks input-only detection)
            var ray = GetAimRay();
            Vector3 input = inputBank ? inputBank.moveVector : Vector3.zero;
            Vector3 flat = new Vector3(ray.direction.x, 0f, ray.direction.z).normalized;
            // With auto-run and no picker nearby, the heading is the forced direction; otherwise
            // it is input if that has length, else the flattened aim.
            dir = PepsimanPlugin.AutoRun && !Movement.PickerNearby(characterBody.corePosition)
                ? Movement.Forced(ray.direction, input)
                : (input.sqrMagnitude > 0.01f ? input.normalized : flat);
            // A zero heading, as when aiming straight down, falls back to facing.
            if (dir == Vector3.zero) dir = transform.forward;
            // At move speed 7 the slide runs at 16.9 m/s.
            speed = moveSpeedStat * 1.7f + 5f;

            Sfx.Play("slide", characterBody, 0.9f, 0.06f, 0f);
            if (characterDirection) characterDirection.forward = dir;
            if (NetworkServer_active())
                characterBody.AddTimedBuff(Buffs.armored, StaticValues.slideDuration * 0.7f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float t = fixedAge / StaticValues.slideDuration;
            if (isAuthority && characterMotor)
            {
                // Full speed until halfway, then linear down to 55%: at t = 0.75 the factor is
                // 0.775, taking 16.9 m/s to about 13.1 m/s.
                float boost = speed * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((t - 0.5f) / 0.5f));
                // y is left untouched, so gravity still acts during the slide.
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * boost;
                v.z = dir.z * boost;
                characterMotor.velocity = v;
                characterMotor.moveDirection = dir;
                if (characterDirection) characterDirection.forward = dir;
            }
            tickTimer -= Time.fixedDeltaTime;
            // Strikes stop after 90% of the duration (0.63 s), which gives roughly seven strikes
            // at the 0.1 s interval.
            if (NetworkServer_active() && tickTimer <= 0f && t < 0.9f)
            {
                tickTimer = tickInterval;
                Melee.Strike(characterBody,
                    characterBody.corePosition + dir * 1.2f,
                    2.6f,
                    new Melee.Hit
                    {
                        damageCoefficient = StaticValues.slideDamage,
                        fizzPerHit = 1.5f,
                        carryDuration = 0.55f,
                        holdAir = false,
                        grantBarrier = true
                    },
                    hitSet, barrierBudget);
            }
            if (isAuthority && fixedAge >= StaticValues.slideDuration) outer.SetNextStateToMain();
        }

        static bool NetworkServer_active() { return UnityEngine.Networking.NetworkServer.active; }

        public override void OnExit()
        {
            // Reported only on the server, since hitSet is filled only by server-side strikes.
            if (NetworkServer_active()) AltEvents.RaiseSlideEnded(characterBody, hitSet.Count);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
