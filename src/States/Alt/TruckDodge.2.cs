/*
 * A 0.35 s sideways dash whose side is chosen once from movement input. Horizontal speed decays
 * from 24 to 12 over the dash. The server grants invincibility and dodging buffs for 0.45 s and
 * armor for 0.55 s.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Overlord — Truck Dodge: a sideways i-frame dodge with Armored.</summary>
    public class TruckDodge : BaseState, IPepsimanClip
    {
        private Vector3 dir;

        public string ClipName => "SlideStart";
        public float FitSeconds => 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 fwd = AltUtil.FlatAim(this);
            // Cross(up, forward) gives the rightward perpendicular. The dodge goes right unless
            // input leans left by more than 0.1, so no input dodges right.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float pick = inputBank ? Vector3.Dot(inputBank.moveVector, side) : 0f;
            dir = side * (pick < -0.1f ? -1f : 1f);

            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.45f);
                characterBody.AddTimedBuff(Buffs.dodging, 0.45f);
                characterBody.AddTimedBuff(Buffs.armored, 0.55f);
            }
            Sfx.Play("jump", characterBody, 0.8f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && fixedAge < 0.35f)
            {
                // n falls linearly from 1 to 0.5. At 0.175 s it is 0.75, giving 18 units/s.
                float n = 1f - fixedAge / 0.35f * 0.5f;
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * 24f * n;
                v.z = dir.z * 24f * n;
                characterMotor.velocity = v;
            }
            if (isAuthority && fixedAge >= 0.35f)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
