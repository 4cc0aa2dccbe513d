/*
 * Plays a short can-throw whose length shrinks with attack speed. It fires one projectile about a
 * third of the way in, then returns to the main state.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;

namespace PepsimanMod.States.Alt
{
    /// <summary>Speed — Can Toss: soda-can projectile.</summary>
    public class CanToss : BaseSkillState, IPepsimanClip
    {
        private float duration;
        private bool fired;

        public string ClipName => "PunchR";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Base 0.32 s divided by attack speed. At attack speed 2 the toss lasts 0.16 s and
            // fires at 0.056 s.
            duration = 0.32f / attackSpeedStat;
            StartAimMode(2f);
            characterBody.outOfCombatStopwatch = 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag keeps the release to one shot while FixedUpdate keeps running. The
            // sound plays on every peer, but only the authority fires the projectile.
            if (!fired && fixedAge >= duration * 0.35f)
            {
                fired = true;
                Sfx.Play("punch_swing", characterBody, 0.8f, 0.06f);
                if (isAuthority)
                    AltProjectiles.Fire(AltProjectiles.canToss, GetAimRay(), gameObject, damageStat * 1.6f, RollCrit(), 200f);
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
