/*
 * A 0.6 s ram that forces horizontal velocity along the flattened aim every tick. For the first
 * 0.5 s, the server repeats a small strike just ahead of the body every 0.08 s, passing the same
 * hitSet each time. At 0.5 s comes one wider stunning bash that is given no hit set.
 */
using System.Collections.Generic;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Overlord — Shoulder Charge: a forward ram that ends in a stunning bash (grants Barrier).</summary>
    public class ShoulderCharge : BaseState, IPepsimanClip
    {
        private Vector3 dir;
        private float speed;
        private float tick;
        private bool bashed;
        /// <summary>
        /// Created once per state instance and never cleared here, so it spans every repeated
        /// strike of one charge.
        /// </summary>
        private readonly HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();

        public string ClipName => "SlideLoop";
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            // At move speed 7: 7 × 2.4 + 8 = 24.8 units/s.
            speed = moveSpeedStat * 2.4f + 8f;
            if (characterDirection) characterDirection.forward = dir;
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, 0.6f);
            Sfx.Play("slide", characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Velocity, move direction and facing are all reset every tick, so input cannot steer
            // the charge.
            if (isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * speed;
                v.z = dir.z * speed;
                characterMotor.velocity = v;
                characterMotor.moveDirection = dir;
                if (characterDirection) characterDirection.forward = dir;
            }

            // tick starts at 0, so the first strike comes on the first FixedUpdate, then about
            // seven by 0.5 s. It counts down on every peer, but only the server acts on it.
            tick -= Time.fixedDeltaTime;
            if (NetworkServer.active && tick <= 0f && fixedAge < 0.5f)
            {
                tick = 0.08f;
                Melee.Strike(characterBody, characterBody.corePosition + dir * 1.4f, 2.6f, new Melee.Hit
                {
                    damageCoefficient = 3.5f, fizzPerHit = 2f, carryDuration = 0.6f, grantBarrier = true
                }, hitSet);
            }

            if (!bashed && fixedAge >= 0.5f)
            {
                bashed = true;
                // The bash sound plays on all peers at a point ahead of the body. The bash strike
                // itself is server-only and is passed no hitSet.
                Sfx.Play("punch_hit", characterBody.corePosition + dir * 1.5f);
                if (NetworkServer.active)
                    Melee.Strike(characterBody, characterBody.corePosition + dir * 1.8f, 4f, new Melee.Hit
                    {
                        damageCoefficient = 2f, fizzPerHit = 1f, carryDuration = 0f,
                        grantBarrier = false, force = 900f, damageType = DamageType.Stun1s
                    });
            }

            if (isAuthority && fixedAge >= 0.6f)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
