/*
 * Roots the character for 1.5 s and heals 5% of max health every quarter second on the server. On
 * entry the server also grants the drinking buff and adds 7 Fizz.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Pepsiman — Drink Break: pause to drink a fresh Pepsi, heal over time and gain Fizz.</summary>
    public class DrinkBreak : BaseState, IPepsimanClip
    {
        private const float healTick = 0.25f;
        private float nextHeal;

        public string ClipName => "Idle";
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("can_open", characterBody);
            // The first heal is due at 0.25 s, not on entry.
            nextHeal = healTick;
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(Buffs.drinking, 1.6f);
                FizzTracker f = characterBody.GetComponent<FizzTracker>();
                if (f) f.Add(7f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Horizontal velocity and move input are zeroed every tick to hold the body in place.
            // Vertical velocity is left alone, so gravity still applies while drinking.
            if (isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                characterMotor.velocity = v;
                characterMotor.moveDirection = Vector3.zero;
            }
            // Ticks are due at 0.25, 0.5 … 1.5 s, so up to six heals (30%). The 1.51 bound lets a
            // tick near 1.5 s count despite float drift. A late tick only advances nextHeal by
            // 0.25, so missed ticks are caught up on later frames.
            if (NetworkServer.active && fixedAge >= nextHeal && fixedAge <= 1.51f)
            {
                nextHeal += healTick;
                float perTick = 0.05f;
                characterBody.healthComponent.HealFraction(perTick, default);
            }
            if (isAuthority && fixedAge >= 1.5f)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// PrioritySkill keeps ordinary skill presses from cutting the drink short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
