/*
 * Runs a timed leap. OnEnter fixes a flat direction, a horizontal speed and a flight time taken
 * from gravity. The authority gives the takeoff velocity and the server adds a short armored buff.
 * FixedUpdate keeps the horizontal speed steady, then declares a landing once the flight time
 * passes. The landing is decided by the clock, not by ground contact. On landing the server bursts
 * and strikes. The state ends shortly after landing, or at 2.5 s at the latest.
 */
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;

namespace PepsimanMod.States.Alt
{
    // Hurdle (Utility): a long, arcing leap, armored on takeoff, that ends in a stunning slam
    // around the landing spot.
    public class Hurdle : BaseState, IPepsimanClip
    {
        Vector3 dir;
        float speed;
        float flightTime;
        bool landed;

        /// <summary>
        /// The clip is "JumpStart" for the first 0.2 s, then "AirLoop" until landing, then "Land".
        /// </summary>
        public string ClipName
        {
            get
            {
                if (landed) return "Land";
                return fixedAge < 0.2f ? "JumpStart" : "AirLoop";
            }
        }
        public float FitSeconds { get { return 0f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            // A moveSpeedStat of 7 gives 7 × 1.3 + 8 = 17.1.
            speed = moveSpeedStat * 1.3f + 8f;
            // A gravity of −30 gives 34 / 30, about 1.13 s. The floor of 5 caps the time at 6.8 s,
            // but the 2.5 s exit ends the state first.
            flightTime = 34f / Mathf.Max(5f, Mathf.Abs(Physics.gravity.y));
            if (characterDirection) characterDirection.forward = dir;
            if (isAuthority && characterMotor)
            {
                // Ungrounding lets the motor leave the floor instead of snapping back down.
                if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
                Vector3 enter = dir * speed;
                // The upward 17 is set only once; gravity shapes the arc after that.
                enter.y = 17f;
                characterMotor.velocity = enter;
            }
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, 0.55f);
            Sfx.Play("jump", characterBody, 1f, 0.06f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // For the first 0.1 s the takeoff velocity is left alone. After that, each step sets x
            // and z again and leaves y to gravity.
            if (isAuthority && characterMotor && !landed && fixedAge > 0.1f)
            {
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * speed;
                v.z = dir.z * speed;
                characterMotor.velocity = v;
            }
            // This block runs on every instance, so the sound plays everywhere, while damage is
            // dealt only on the server.
            if (!landed && fixedAge >= flightTime)
            {
                landed = true;
                Sfx.Play("land", characterBody, 1f, 0.06f, 0f);
                if (NetworkServer.active)
                {
                    AltUtil.Burst(characterBody.footPosition, 6f);
                    // The slam hits within 6 units of a point 0.6 above the feet, stuns for 1 s,
                    // gives 1.5 Fizz per hit and grants barrier.
                    Melee.Strike(characterBody, characterBody.footPosition + Vector3.up * 0.6f, 6f,
                        new Melee.Hit { damageCoefficient = 3f, fizzPerHit = 1.5f, carryDuration = 0.3f,
                            grantBarrier = true, force = 500f, damageType = DamageType.Stun1s },
                        null, null);
                }
            }
            // The state ends 0.15 s after landing or at 2.5 s, whichever comes first.
            if (isAuthority && ((landed && fixedAge >= flightTime + 0.15f) || fixedAge > 2.5f))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
