/*
 * Throws one arcing projectile 0.2 s into a fixed 0.5 s state. The aim ray is tipped upward and
 * passed to AltProjectiles.Fire with four times the damage stat.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using UnityEngine;

namespace PepsimanMod.States.Alt
{
    /// <summary>Arcane — Lob: a lobbed high-arcing Pepsi.</summary>
    public class Lob : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.5f;
        private bool fired;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(1f);
            // Resetting outOfCombatStopwatch counts the throw as combat activity for the body.
            characterBody.outOfCombatStopwatch = 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= 0.2f)
            {
                fired = true;
                Sfx.Play("machine_throw", characterBody, 0.9f);
                if (isAuthority)
                {
                    Ray ray = GetAimRay();
                    // Adding 0.18 up before normalizing raises the launch angle. Aiming level,
                    // (1,0,0) + (0,0.18,0) normalizes to about 10° above horizontal.
                    ray.direction = (ray.direction + UnityEngine.Vector3.up * 0.18f).normalized;
                    AltProjectiles.Fire(AltProjectiles.lob, ray, gameObject, damageStat * 4f, RollCrit(), 800f);
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
