/*
 * Charges for Overdrive on the server. Begin attaches or reuses the component and resets its
 * timer. While the buff lasts, FixedUpdate removes one fizz stack each interval. When the buff
 * ends, it may grant HiddenInvincibility and then disables itself until Begin is called again.
 */
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    //The cost of Overdrive, ticked server side while the buff runs: one fizz stack
    //per interval. When the buff ends, an optional short invulnerability is granted.
    public class OverdriveDrain : MonoBehaviour
    {
        CharacterBody body;
        FizzTracker fizz;
        float timer;

        public static void Begin(CharacterBody body)
        {
            if (!NetworkServer.active || !body) return;

            if (!body.TryGetComponent(out OverdriveDrain existing))
                existing = body.gameObject.AddComponent<OverdriveDrain>();

            existing.body = body;
            body.TryGetComponent(out existing.fizz);
            existing.timer = 0f;
            existing.enabled = true;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body)
            {
                enabled = false;
                return;
            }

            if (!body.HasBuff(Buffs.overdrive))
            {
                if (ScepterValues.overdriveEndInvulnerable > 0f)
                    body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, ScepterValues.overdriveEndInvulnerable);
                enabled = false;
                return;
            }

            timer += Time.fixedDeltaTime;
            if (timer < ScepterValues.overdriveDrainInterval) return;
            // Resetting to zero drops any overshoot, so each interval starts fresh.
            timer = 0f;

            // When no stacks are left, nothing is taken and the buff keeps running.
            if (fizz && fizz.Stacks > 0) fizz.LoseStacks(1);
        }
    }
}
