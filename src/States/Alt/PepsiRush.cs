/*
 * At 0.135 s the server takes all Fizz stacks. It grants the pepsiRush buff for 3 s plus 0.4 s per
 * consumed stack, plays a burst effect and logs the result. The state itself always ends at 0.45
 * s.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Brawler — Pepsi Rush: consume all Fizz to extend the empowered window.</summary>
    public class PepsiRush : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.45f;
        /// <summary>
        /// Guards the one-time activation across FixedUpdate calls.
        /// </summary>
        private bool started;

        public string ClipName => "UppercutWindup";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("voice_taunt", characterBody, 1f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!started && fixedAge >= 0.135f)
            {
                started = true;
                if (NetworkServer.active)
                {
                    FizzTracker f = characterBody.GetComponent<FizzTracker>();
                    // With no tracker, consumed is 0 and the buff gets only the 3 s base.
                    int consumed = f ? f.ConsumeAll() : 0;
                    // Example: 10 consumed stacks give 3 + 0.4 × 10 = 7 s of pepsiRush.
                    float dur = 3f + 0.4f * consumed;
                    characterBody.AddTimedBuff(Buffs.pepsiRush, dur);
                    AltUtil.Burst(characterBody.corePosition, 5f);
                    PepsimanPlugin.Log.LogInfo($"[Pepsiman] Pepsi Rush for {dur:F1} s ({consumed} Fizz)");
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
