using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;

namespace PepsimanMod.States.Alt
{
    // Drink Break: can pop, stand still for a slow heal and gain 7 Fizz.
    public class DrinkBreak : BaseState, IPepsimanClip
    {
        const float healTick = 0.25f;
        float nextHeal;

        public string ClipName { get { return "Idle"; } }
        public float FitSeconds { get { return 0f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("can_open", characterBody, 1f, 0.06f, 0f);
            nextHeal = healTick;
            if (NetworkServer.active)
            {
                // 1.6 s outlasts the 1.5 s state slightly. While the buff lasts, Stats takes 30
                // armor off.
                characterBody.AddTimedBuff(Buffs.drinking, 1.6f);
                FizzTracker fizz = characterBody.GetComponent<FizzTracker>();
                if (fizz) fizz.Add(7f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor)
            {
                // Horizontal velocity and input are zeroed every tick to hold the body in place,
                // but vertical velocity is kept so it still falls.
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                characterMotor.velocity = v;
                characterMotor.moveDirection = Vector3.zero;
            }
            // Ticks at 0.25, 0.5 … 1.5, up to six heals of 5% max health (30%). The bound is on the
            // tick, not on fixedAge, so the last tick still lands when a step passes 1.5 s.
            if (NetworkServer.active && fixedAge >= nextHeal && nextHeal <= 1.5f)
            {
                nextHeal += healTick;
                characterBody.healthComponent.HealFraction(0.05f, default(ProcChainMask));
            }
            if (isAuthority && fixedAge >= 1.5f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
