/*
 * Performs a 0.35 s sidestep. The side comes from the move input projected on the facing's
 * right-hand vector. On the server it grants 0.45 s of invincibility and dodging, plus 0.55 s of
 * armored. The authority drives the horizontal velocity, which decays linearly, then returns to
 * the main state.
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
    // Truck Duck (Utility): one quick fast-decaying sidestep toward the side you steer to. Brief
    // invincibility and the dodging buff, with the armored buff lasting a little longer.
    public class TruckDodge : BaseState, IPepsimanClip
    {
        Vector3 dir;

        public string ClipName { get { return "SlideStart"; } }
        public float FitSeconds { get { return 0.35f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 facing = AltUtil.FlatAim(this);
            // In Unity's left-handed axes, the cross of up with the facing is the right-hand
            // direction.
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            float side = inputBank ? Vector3.Dot(inputBank.moveVector, right) : 0f;
            // Only clearly leftward input, below −0.1, goes left. Neutral or slight input goes
            // right.
            dir = right * (side < -0.1f ? -1f : 1f);
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.45f);
                characterBody.AddTimedBuff(Buffs.dodging, 0.45f);
                characterBody.AddTimedBuff(Buffs.armored, 0.55f);
            }
            Sfx.Play("jump", characterBody, 0.8f, 0.06f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && fixedAge < 0.35f)
            {
                // Decay falls from 1 to 0.5, so speed drops from 24 to 12. At 0.175 s it is 18.
                float decay = 1f - (fixedAge / 0.35f) * 0.5f;
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * 24f * decay;
                v.z = dir.z * 24f * decay;
                characterMotor.velocity = v;
            }
            // The dodge ends at 0.35 s, which leaves the invincibility and dodging buffs 0.1 s
            // longer than the motion.
            if (isAuthority && fixedAge >= 0.35f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
