/*
 * Three-step melee chain driven by SteppedSkillDef: the steps cycle left punch, right punch, kick.
 * Each swing faces the flattened aim and lunges forward across a short window around the hit
 * moment. The server strikes once at 40% of the duration, and the state ends itself at full
 * duration. A kick adds the combo cooldown buff on exit.
 */
using EntityStates;
using UnityEngine;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2.Skills;

namespace PepsimanMod.States
{
    public class Punch : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        int step;
        const float fireFraction = 0.4f; // hit lands when the limb is fully extended
        const float lungeTime = 0.12f;
        float duration;
        bool fired;
        Vector3 dir;
        float lungeDistance;

        public void SetStep(int i) { step = i; }
        /// <summary>
        /// step % 3 gives 0 → PunchL, 1 → PunchR, 2 → kick; step 5, for example, is a kick.
        /// </summary>
        public bool IsKick => step % 3 == 2;
        public string Clip => step % 3 == 0 ? "PunchL" : (step % 3 == 1 ? "PunchR" : "Kick");
        public float Duration => duration;
        /// <summary>
        /// Clip length chosen so 33% of a punch clip or 50% of a kick clip elapses by the hit
        /// moment. At attack speed 1 the hit comes at 0.5 × 0.4 = 0.2 s, giving about 0.61 s for a
        /// punch and 0.4 s for a kick.
        /// </summary>
        public float ClipFitSeconds => duration * fireFraction / (IsKick ? 0.5f : 0.33f);

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 2 the swing lasts 0.25 s and hits at 0.1 s.
            duration = StaticValues.punchBaseDuration / attackSpeedStat;
            StartAimMode(0.5f + duration);
            // Zeroing the stopwatch counts the swing as combat.
            characterBody.outOfCombatStopwatch = 0f;

            var ray = GetAimRay();
            dir = new Vector3(ray.direction.x, 0f, ray.direction.z).normalized;
            if (dir == Vector3.zero) dir = characterDirection ? characterDirection.forward : transform.forward;
            if (characterDirection) characterDirection.forward = dir;

            // go where the swing goes: plus what you're already moving, so melee into a run doesn't stall
            float carry = characterMotor ? new Vector3(characterMotor.velocity.x, 0f, characterMotor.velocity.z).magnitude : 0f;
            // Current horizontal speed lengthens the lunge: running at 10 m/s adds 0.15 m, making
            // a punch 0.85 m and a kick 1.25 m.
            lungeDistance = (IsKick ? StaticValues.kickLunge : StaticValues.punchLunge) + carry * StaticValues.lungeSpeedScale;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The window spans 0.12 s (lungeTime) centred on the hit, and each tick adds dt/0.12
            // of the distance, so the whole lunge totals about lungeDistance.
            if (isAuthority && characterMotor && fixedAge >= duration * fireFraction - 0.06f && fixedAge < duration * fireFraction + 0.06f)
                characterMotor.rootMotion += dir * (lungeDistance * Time.fixedDeltaTime / lungeTime);
            // fired guards the single strike; the sound plays on every peer, but damage is dealt
            // only on the server.
            if (!fired && fixedAge >= duration * fireFraction)
            {
                fired = true;
                Sfx.Play(IsKick ? "kick_swing" : "punch_swing", characterBody, 0.9f, 0.06f, 0f);
                if (NetworkServer_active())
                    Melee.Strike(characterBody,
                        characterBody.corePosition + dir * 1.7f,
                        IsKick ? 3.1f : 2.7f,
                        new Melee.Hit
                        {
                            damageCoefficient = IsKick ? StaticValues.kickDamage : StaticValues.punchDamage,
                            fizzPerHit = 1f,
                            carryDuration = StaticValues.carryDuration,
                            holdAir = true,
                            grantBarrier = true,
                            force = 0f
                        });
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Only a kick, the third step, starts the combo cooldown.
            if (IsKick && isAuthority && characterBody)
                characterBody.AddTimedBuffAuthority(Buffs.comboCooldown.buffIndex, StaticValues.comboCooldown);
            base.OnExit();
        }

        static bool NetworkServer_active() { return UnityEngine.Networking.NetworkServer.active; }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Other skills can cut in only after 60% of the swing, once the hit at 40% has landed.
            return fixedAge < duration * 0.6f ? InterruptPriority.Skill : InterruptPriority.Any;
        }
    }
}
