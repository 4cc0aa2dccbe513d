/*
 * A leap that launches the body forward with a fixed upward speed of 17 and holds horizontal speed
 * constant in flight. It lands by timer rather than by ground contact: once flightTime passes, the
 * server spawns a burst and a stunning strike at the feet.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Speed — Hurdle: a long, fixed-distance forward leap with a landing burst.</summary>
    public class Hurdle : BaseState, IPepsimanClip
    {
        private Vector3 dir;
        private float speed;
        private float flightTime;
        private bool landed;

        /// <summary>
        /// The clip follows the phase: JumpStart for the first 0.2 s, then AirLoop until the landed
        /// flag is set, then Land.
        /// </summary>
        public string ClipName => landed ? "Land" : (fixedAge < 0.2f ? "JumpStart" : "AirLoop");
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            // Horizontal speed grows with move speed. At move speed 7: 7 × 1.3 + 8 = 17.1.
            speed = moveSpeedStat * 1.3f + 8f;
            // Flight time comes from gravity. With gravity y = -30, 34 / 30 ≈ 1.13 s. The Max(5)
            // floor caps it at 6.8 s, though the 2.5 s cutoff below ends the state sooner.
            flightTime = 34f / Mathf.Max(5f, Mathf.Abs(Physics.gravity.y));
            if (characterDirection) characterDirection.forward = dir;

            if (isAuthority && characterMotor)
            {
                // Ungrounding the motor first keeps the upward velocity from being cancelled by
                // ground snapping on the next tick.
                if (characterMotor.Motor) characterMotor.Motor.ForceUnground();
                Vector3 v = dir * speed;
                v.y = 17f;
                characterMotor.velocity = v;
            }
            if (NetworkServer.active)
                characterBody.AddTimedBuff(Buffs.armored, 0.55f);
            Sfx.Play("jump", characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // After 0.1 s, horizontal velocity is reapplied every tick so air control and drag
            // cannot change the leap distance. Vertical velocity stays under gravity.
            if (isAuthority && characterMotor && !landed && fixedAge > 0.1f)
            {
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * speed;
                v.z = dir.z * speed;
                characterMotor.velocity = v;
            }

            if (!landed && fixedAge >= flightTime)
            {
                landed = true;
                Sfx.Play("land", characterBody);
                if (NetworkServer.active)
                {
                    AltUtil.Burst(characterBody.footPosition, 6f);
                    Melee.Strike(characterBody, characterBody.footPosition + Vector3.up * 0.6f, 6f, new Melee.Hit
                    {
                        damageCoefficient = 3f, fizzPerHit = 1.5f, carryDuration = 0.3f,
                        grantBarrier = true, force = 500f, damageType = DamageType.Stun1s
                    });
                }
            }

            // Ends 0.15 s after the timed landing, or at 2.5 s if flightTime runs longer.
            if (isAuthority && ((landed && fixedAge >= flightTime + 0.15f) || fixedAge > 2.5f))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
