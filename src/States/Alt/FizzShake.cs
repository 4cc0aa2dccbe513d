/*
 * On entry the server spends 5 Fizz stacks and grants 0.9 s of armor. At 0.18 s one stunning
 * shockwave is struck around the body's core, with a burst effect. The state ends at 0.45 s
 * whatever the attack speed.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Arcane — Fizz Shake: spend 5 Fizz, gain brief armor and release a shockwave.</summary>
    public class FizzShake : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.45f;
        private bool fired;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(0.5f);
            Sfx.Play("can_open", characterBody);
            if (NetworkServer.active)
            {
                FizzTracker f = characterBody.GetComponent<FizzTracker>();
                // Armor is added whether or not a FizzTracker is found. Without one, no stacks are
                // spent.
                if (f) f.LoseStacks(5);
                characterBody.AddTimedBuff(Buffs.armored, 0.9f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fixed timing that is not scaled by attack speed. The fired flag limits the shockwave
            // to one strike.
            if (!fired && fixedAge >= 0.17999999f)
            {
                fired = true;
                Sfx.Play("machine_impact", characterBody, 0.9f);
                if (NetworkServer.active)
                {
                    // Effect scale and strike radius both use 9. The strike's 2200 force is the
                    // largest push among these skills' strikes, and it carries Stun1s.
                    AltUtil.Burst(characterBody.corePosition, 9f);
                    Melee.Strike(characterBody, characterBody.corePosition, 9f, new Melee.Hit
                    {
                        damageCoefficient = 3f, fizzPerHit = 0f, carryDuration = 0f,
                        grantBarrier = true, force = 2200f, damageType = DamageType.Stun1s
                    });
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
