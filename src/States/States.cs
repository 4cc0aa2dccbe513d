/*
 * Holds the Sidewipe slide and Uppercut states, both timed off fixedAge. The authority drives the
 * character's velocity and ends the state, while the server runs repeated Melee.Strike calls that
 * share one hit set per use. Each state reports its end from OnExit on the server, and the slide
 * also passes the number of entries in its hit set.
 */
using System.Collections.Generic;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States
{
    // ----- Utility: Sidewipe — slide that barrels through enemies -----
    public class Slide : BaseState
    {
        private const float tickInterval = 0.1f;
        private Vector3 dir;
        private float speed;
        private float tickTimer;
        /// <summary>
        /// Shared by every tick strike of one slide. Its Count is what OnExit reports.
        /// </summary>
        private HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();
        /// <summary>
        /// Built with the slide's barrier cap and passed to every tick strike, so all strikes in
        /// one slide draw on one budget.
        /// </summary>
        private Melee.BarrierBudget barrierBudget = new Melee.BarrierBudget(StaticValues.slideBarrierCap);

        public override void OnEnter()
        {
            base.OnEnter();
            Ray aim = GetAimRay();
            Vector3 input = inputBank ? inputBank.moveVector : Vector3.zero;
            Vector3 aimFlat = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
            // With auto-run on and no picker nearby, Movement.Forced picks the direction.
            // Otherwise held movement input wins over the flattened aim, and a zero result falls
            // back to transform.forward.
            dir = (PepsimanPlugin.AutoRun && !Movement.PickerNearby(characterBody.corePosition))
                ? Movement.Forced(aim.direction, input)
                : (input.sqrMagnitude > 0.01f ? input.normalized : aimFlat);
            if (dir == Vector3.zero) dir = transform.forward;
            speed = moveSpeedStat * 1.7f + 5f;
            Sfx.Play("slide", characterBody, 0.9f, 0.06f);
            if (characterDirection) characterDirection.forward = dir;
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, 0.49f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float f = fixedAge / StaticValues.slideDuration;
            if (isAuthority && characterMotor)
            {
                // Full speed for the first half of the slide, then a linear ease down to 55%. At f
                // = 0.75 the factor is Lerp(1, 0.55, 0.5) = 0.775.
                float s = speed * Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((f - 0.5f) / 0.5f));
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * s;
                v.z = dir.z * s;
                characterMotor.velocity = v;
                characterMotor.moveDirection = dir;
                if (characterDirection) characterDirection.forward = dir;
            }
            tickTimer -= Time.fixedDeltaTime;
            // tickTimer starts at 0, so strikes begin on the first server frame. They repeat every
            // 0.1 s and stop in the last 10% of the slide.
            if (NetworkServer.active && tickTimer <= 0f && f < 0.9f)
            {
                tickTimer = tickInterval;
                Melee.Strike(characterBody, characterBody.corePosition + dir * 1.2f, 2.6f, new Melee.Hit
                {
                    damageCoefficient = StaticValues.slideDamage,
                    fizzPerHit = 1.5f,
                    carryDuration = 0.55f,
                    holdAir = false,
                    grantBarrier = true
                }, hitSet, barrierBudget);
            }
            if (isAuthority && fixedAge >= StaticValues.slideDuration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Runs only on the server, where the hit set is filled, and before base.OnExit.
            if (NetworkServer.active) AltEvents.RaiseSlideEnded(characterBody, hitSet.Count);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ----- Uppercut -----
    // Ground use launches straight up; near a flier, it carries you up to its level and strikes again.
    public class Uppercut : BaseSkillState
    {
        private const float baseDuration = 0.45f;
        private const float fireFraction = 0.15f;
        private const float chaseMaxTime = 1.1f;
        public float Duration => duration;

        private float duration;
        private bool fired;
        private bool chaseStruck;
        private Vector3 dir;
        private CharacterBody assistTarget;
        private float launch;
        private float chaseEnd;
        private readonly HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1 the state lasts 0.45 s, and the launch and first strike come at
            // 0.0675 s.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(0.5f + duration);
            characterBody.outOfCombatStopwatch = 0f;
            Ray aim = GetAimRay();
            dir = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
            if (dir == Vector3.zero) dir = transform.forward;
            if (characterDirection) characterDirection.forward = dir;
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, duration + 0.2f);
            launch = StaticValues.uppercutLaunch;
            assistTarget = FlyerAssist.FindAbove(characterBody, characterBody.footPosition,
                dir, PepsimanPlugin.FlyerAssistRange, 2.5f);
            if (assistTarget)
            {
                // launch to the flier's height; the assist keeps you coming up until you're level with it
                float g = Mathf.Abs(Physics.gravity.y);
                float gain = assistTarget.corePosition.y - characterBody.footPosition.y;
                // The launch is the speed that climbs half a unit above the target's core,
                // sqrt(2·g·(gain + 0.5)), clamped to the normal and maximum launch. chaseEnd is
                // the time to apex, launch / g, capped at 1.1 s. With gravity 20 and gain 9.5,
                // sqrt(400) = 20 and chaseEnd = 1 s, if 20 lies inside the clamp.
                launch = Mathf.Clamp(Mathf.Sqrt(2f * g * (gain + 0.5f)), StaticValues.uppercutLaunch, StaticValues.uppercutMaxLaunch);
                chaseEnd = Mathf.Min(chaseMaxTime, launch / g);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * fireFraction)
            {
                fired = true;
                // launch + hitbox sweep with the clip's impact frame
                Sfx.Play("uppercut_swing", characterBody, 0.9f, 0.06f);
                if (isAuthority && characterMotor)
                {
                    if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
                    Vector3 lv = characterMotor.velocity;
                    lv.y = launch;
                    characterMotor.velocity = lv;
                }
                if (NetworkServer.active)
                    Strike(characterBody.corePosition + dir * 1.5f + Vector3.up * 0.5f, 3.2f);
            }
            // once near the target, swat at it so the combo lands on the flier
            if (assistTarget && fired && !chaseStruck)
            {
                // assistTarget is tested again because the body may be gone by now. The follow-up
                // fires once, when within 2.2 units vertically or when chaseEnd passes, whichever
                // comes first.
                bool reached = assistTarget
                    && Mathf.Abs(assistTarget.corePosition.y - characterBody.corePosition.y) < 2.2f;
                if (reached || fixedAge >= chaseEnd)
                {
                    chaseStruck = true;
                    if (NetworkServer.active)
                        Strike(characterBody.corePosition + dir * 1.2f, 3.6f);
                }
            }
            // While the follow-up is pending, the state lasts at least until chaseEnd. Once it has
            // fired, or with no target, the state ends at duration.
            float end = assistTarget && !chaseStruck ? Mathf.Max(duration, chaseEnd) : duration;
            if (isAuthority && fixedAge >= end) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Both the launch strike and the chase strike go through here with the same hitSet and
        /// settings; only center and radius differ.
        /// </summary>
        private void Strike(Vector3 center, float radius)
        {
            Melee.Strike(characterBody, center, radius, new Melee.Hit
            {
                damageCoefficient = StaticValues.uppercutDamage,
                fizzPerHit = 2f,
                carryDuration = 0.6f,
                holdAir = true,
                launchSpeed = StaticValues.uppercutEnemyLaunch,
                grantBarrier = true,
                verticalAssist = true
            }, hitSet);
        }

        public override void OnExit()
        {
            // Runs on the server whenever the state exits, including when interrupted.
            if (NetworkServer.active) CanProjectile.UppercutEnded(characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
