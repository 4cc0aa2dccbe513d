/*
 * Launch attack: after 15% of its duration, the authority throws the body upward and slightly
 * forward. At the same moment the server strikes an area just ahead and above, launching enemies
 * too. The body is armored for the state plus 0.2 s, and on exit the server tells CanProjectile
 * the uppercut ended.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using PepsimanMod.Components;
using PepsimanMod.Modules;

namespace PepsimanMod.States
{
    // launches the body up and toward the cursor
    public class Uppercut : BaseSkillState
    {
        const float baseDuration = 0.45f;
        const float fireFraction = 0.15f;
        float duration;
        bool fired;
        Vector3 dir;

        public float Duration => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // 0.45 s at attack speed 1, with the launch at 0.0675 s.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(0.5f + duration);
            characterBody.outOfCombatStopwatch = 0f;

            var ray = GetAimRay();
            dir = new Vector3(ray.direction.x, 0f, ray.direction.z).normalized;
            if (dir == Vector3.zero) dir = transform.forward;
            if (characterDirection) characterDirection.forward = dir;

            // Armor outlasts the state by 0.2 s, covering the start of the rise.
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, duration + 0.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * fireFraction)
            {
                fired = true;
                Sfx.Play("uppercut_swing", characterBody, 0.9f, 0.06f, 0f);
                if (isAuthority && characterMotor)
                {
                    // the ground check lags liftoff: drop the flag so an instant jump can't erase the launch
                    if (characterMotor.Motor) characterMotor.Motor.ForceUnground();
                    Vector3 v = characterMotor.velocity;
                    // Only y is overwritten, with 14 m/s, so horizontal speed carries into the
                    // launch.
                    v.y = StaticValues.uppercutLaunch;
                    characterMotor.velocity = v;
                    // A 0.5 m nudge along the flattened aim.
                    characterMotor.rootMotion += dir * 0.5f;
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] uppercut diag: set vy=" + v.y + " grounded=" + characterMotor.isGrounded + " authority=" + isAuthority);
                }
                if (NetworkServer.active)
                    Melee.Strike(characterBody,
                        characterBody.corePosition + dir * 1.5f + Vector3.up * 0.5f,
                        3.2f,
                        new Melee.Hit
                        {
                            damageCoefficient = StaticValues.uppercutDamage,
                            fizzPerHit = 2f,
                            carryDuration = 0.6f,
                            holdAir = true,
                            launchSpeed = StaticValues.uppercutEnemyLaunch,
                            grantBarrier = true
                        });
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Runs on every exit, including interruption, so CanProjectile sees the end however it
            // came about.
            if (NetworkServer.active) CanProjectile.UppercutEnded(characterBody);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
