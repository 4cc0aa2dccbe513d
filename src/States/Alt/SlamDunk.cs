/*
 * A two-phase slam: a short rise, with a 15 upward kick when started on the ground, then a dive at
 * a fixed -42 vertical speed. The landing time is computed from a ground raycast rather than
 * waiting for contact. At that time the body bounces up at 17 and the server spawns a burst and a
 * stunning area strike at the feet. The state ends 0.25 s later, or at a 3 s cap.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Speed — Slam Dunk: rise, then dive at an AoE slam (grants Barrier).</summary>
    public class SlamDunk : BaseSkillState, IPepsimanClip
    {
        private float riseTime;
        private float landAt;
        private bool diveStarted, slammed;
        private Vector3 dir;

        /// <summary>
        /// The clip follows the phase: UppercutRise until riseTime, Fall during the dive, Land once
        /// slammed.
        /// </summary>
        public string ClipName => fixedAge < riseTime ? "UppercutRise" : (slammed ? "Land" : "Fall");
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            StartAimMode(1.5f);
            // Used in the air, the rise shrinks to 0.04 s from 0.22 s and the upward kick is
            // skipped.
            bool airborne = characterMotor && !characterMotor.isGrounded;
            riseTime = airborne ? 0.04f : 0.22f;
            if (isAuthority && characterMotor && !airborne)
            {
                if (characterMotor.Motor) characterMotor.Motor.ForceUnground();
                Vector3 v = characterMotor.velocity; v.y = 15f; characterMotor.velocity = v;
            }
            // Armor covers the rise plus 1.2 s for the dive and landing.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(Buffs.armored, riseTime + 1.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!diveStarted && fixedAge >= riseTime)
            {
                diveStarted = true;
                // time the slam to land at the actual ground
                float h = 6f;
                // The ray starts 0.5 above the feet, so distance minus 0.5 is the drop height,
                // floored at 0.5. With no ground within 250, the 6 default is kept.
                if (Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down, out RaycastHit gh, 250f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    h = Mathf.Max(0.5f, gh.distance - 0.5f);
                // Dive time is height ÷ 42, the dive speed, with a 0.12 s minimum. A 21-unit drop
                // after a grounded rise gives landAt = 0.22 + 0.5 = 0.72 s.
                landAt = riseTime + Mathf.Max(0.12f, h / 42f);
                Sfx.Play("uppercut_swing", characterBody);
            }

            // Forced every dive tick: half move speed forward and 42 down, so air control cannot
            // alter the dive.
            if (diveStarted && !slammed && isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * moveSpeedStat * 0.5f;
                v.z = dir.z * moveSpeedStat * 0.5f;
                v.y = -42f;
                characterMotor.velocity = v;
            }

            if (diveStarted && !slammed && fixedAge >= landAt)
            {
                slammed = true;
                Sfx.Play("machine_impact", characterBody.footPosition);
                // Only the authority applies the bounce, since it drives the motor's velocity.
                if (isAuthority && characterMotor) { Vector3 v = characterMotor.velocity; v.y = 17f; characterMotor.velocity = v; }
                if (NetworkServer.active)
                {
                    AltUtil.Burst(characterBody.footPosition, 6.5f);
                    Melee.Strike(characterBody, characterBody.footPosition + Vector3.up * 0.6f, 6.5f, new Melee.Hit
                    {
                        damageCoefficient = 5f, fizzPerHit = 2f, carryDuration = 0.4f, launchSpeed = 12f,
                        grantBarrier = true, force = 600f, damageType = DamageType.Stun1s
                    });
                }
            }

            // The 3 s cap ends the state regardless. With a grounded rise, a drop over about 117
            // units puts landAt past it.
            if (isAuthority && ((slammed && fixedAge >= landAt + 0.25f) || fixedAge > 3f))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
