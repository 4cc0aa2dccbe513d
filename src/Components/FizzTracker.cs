/*
 * Keeps the fizz buff on the server. Add collects fractional gains, turns whole units into stacks
 * up to maxFizz, and raises the maxed event at the cap. TakeHit, LoseStacks, LoseFraction and
 * ConsumeAll remove stacks, and GrantBarrier hands out a per-second barrier budget. FixedUpdate
 * removes one stack per interval once no gain has arrived for the grace period.
 */
using RoR2;
using PepsimanMod.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public class FizzTracker : MonoBehaviour
    {
        private CharacterBody body;
        private float fraction;
        private float sinceGain;
        private float decayTimer;

        public int Stacks => body ? body.GetBuffCount(Buffs.fizz) : 0;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            // This only controls the FixedUpdate decay; the public methods still work while the
            // component is disabled.
            enabled = NetworkServer.active && PepsimanPlugin.FizzDecay;
        }

        /// <summary>Adds fizz events; emits whole stacks and resets the drain timer.</summary>
        public void Add(float amount)
        {
            if (!NetworkServer.active || !body || amount <= 0f) return;
            // Any positive gain, even one too small to make a stack, restarts the decay grace
            // period.
            sinceGain = 0f;
            fraction += amount;
            // Example: two adds of 0.6 give fraction 0.6 and no stack, then 1.2, which emits one
            // stack and carries 0.2 forward.
            int whole = Mathf.FloorToInt(fraction);
            fraction -= whole;
            if (whole <= 0) return;
            int now = Mathf.Min(StaticValues.maxFizz, Stacks + whole);
            body.SetBuffCount(Buffs.fizz.buffIndex, now);
            // The event fires on every add that emits a stack while the count is at the cap, not
            // just the first time it is reached.
            if (now >= StaticValues.maxFizz) AltEvents.RaiseFizzMaxed(body);
        }

        /// <summary>Removes and returns the current stack count (special uses this).</summary>
        public int ConsumeAll()
        {
            if (!NetworkServer.active || !body) return 0;
            int n = Stacks;
            body.SetBuffCount(Buffs.fizz.buffIndex, 0);
            fraction = 0f;
            return n;
        }

        // --- monster hit penalty ---
        // Armored loses exactly 1 stack; otherwise a scaled third of the stacks (rounded up).
        private float lastLossTime = -100f;

        public void TakeHit(bool armored, float lossScale)
        {
            if (!NetworkServer.active || !body) return;
            // Hits inside the cooldown window after a loss are ignored, and hits with no stacks do
            // not start a window.
            if (Time.time - lastLossTime < PepsimanPlugin.FizzLossCooldown) return; // one loss per window
            if (Stacks <= 0) return;
            lastLossTime = Time.time;
            if (armored) LoseStacks(StaticValues.fizzLostOnArmoredHit);
            else LoseFraction(StaticValues.fizzLostOnHit * lossScale);
        }

        // --- barrier cap per second ---
        private float barrierWindowStart = -100f;
        private float barrierInWindow;

        /// <summary>Budget (barrier-equivalent fraction) still allowed this second; consumes it.</summary>
        public float GrantBarrier(float fraction)
        {
            // Windows are 1 s long and start at the first call after the previous window ends, not
            // on a fixed clock.
            if (Time.time - barrierWindowStart >= 1f) { barrierWindowStart = Time.time; barrierInWindow = 0f; }
            // Grants at most what is left of the cap. For example, with a cap of 0.5, 0.4 already
            // used and 0.3 requested, only 0.1 is granted.
            float granted = Mathf.Clamp(PepsimanPlugin.BarrierPerSecondCap - barrierInWindow, 0f, fraction);
            barrierInWindow += granted;
            return granted;
        }

        public void LoseStacks(int n)
        {
            if (!NetworkServer.active || !body || n <= 0) return;
            body.SetBuffCount(Buffs.fizz.buffIndex, Mathf.Max(0, Stacks - n));
        }

        public void LoseFraction(float f)
        {
            if (!NetworkServer.active || !body) return;
            int n = Stacks;
            // The loss rounds up, so any positive fraction removes at least one stack; for example
            // 4 stacks at 0.33 gives 1.32, rounded to 2 lost.
            int lose = Mathf.CeilToInt(n * f);
            if (lose > 0) body.SetBuffCount(Buffs.fizz.buffIndex, Mathf.Max(0, n - lose));
        }

        private void FixedUpdate()
        {
            sinceGain += Time.fixedDeltaTime;
            if (sinceGain < StaticValues.fizzDecayGrace || Stacks <= 0)
            {
                // decayTimer is reset during grace, so the first removal comes a full interval
                // after the grace ends.
                decayTimer = 0f;
                return;
            }
            decayTimer += Time.fixedDeltaTime;
            if (decayTimer >= StaticValues.fizzDecayInterval)
            {
                decayTimer = 0f;
                body.RemoveBuff(Buffs.fizz);
            }
        }
    }
}
