/*
 * Stores a body's fizz count as the fizz buff's stack count and changes it only on the server. Add
 * accumulates fractional amounts and commits whole stacks up to maxFizz, raising FizzMaxed when
 * the cap is reached. ConsumeAll, LoseStacks and LoseFraction remove stacks. FixedUpdate removes
 * one stack per interval once no gain has arrived for the grace period.
 */
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // Fizz stacks, changed on the server only. Fractional gains accumulate
    // into whole stacks (max 15). With decay enabled, after 2 s without gain
    // one stack is lost every 0.2 s.
    public class FizzTracker : MonoBehaviour
    {
        CharacterBody body;
        float fraction;
        float sinceGain, decayTimer;

        public int Stacks => body ? body.GetBuffCount(Buffs.fizz) : 0;

        void Awake() { body = GetComponent<CharacterBody>(); }

        public void Add(float amount)
        {
            if (!NetworkServer.active || !body || amount <= 0f) return;
            sinceGain = 0f;   // any fizz resets the 2 s hold
            fraction += amount;
            // Example: adding 0.4 three times brings fraction to 1.2 on the third call, which
            // commits one stack and keeps 0.2.
            int whole = Mathf.FloorToInt(fraction);
            fraction -= whole;
            if (whole <= 0) return;
            int now = Mathf.Min(StaticValues.maxFizz, Stacks + whole);
            body.SetBuffCount(Buffs.fizz.buffIndex, now);
            // Raised on every gain that lands at the cap, including gains clamped down to it.
            if (now >= StaticValues.maxFizz) AltEvents.RaiseFizzMaxed(body);
        }

        public int ConsumeAll()
        {
            if (!NetworkServer.active || !body) return 0;
            int n = Stacks;
            body.SetBuffCount(Buffs.fizz.buffIndex, 0);
            fraction = 0f;
            return n;
        }

        public void LoseStacks(int n)
        {
            if (!NetworkServer.active || !body || n <= 0) return;
            body.SetBuffCount(Buffs.fizz.buffIndex, Mathf.Max(0, Stacks - n));
        }

        public void LoseFraction(float f)
        {
            if (!NetworkServer.active || !body) return;
            int cur = Stacks;
            // Rounds up: 7 stacks with f of 0.5 loses 4, leaving 3. Any positive f on a non-empty
            // count loses at least one stack.
            int lose = Mathf.CeilToInt(cur * f);
            if (lose > 0) body.SetBuffCount(Buffs.fizz.buffIndex, Mathf.Max(0, cur - lose));
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            if (!PepsimanPlugin.FizzDecay) return;
            sinceGain += Time.fixedDeltaTime;
            if (sinceGain < StaticValues.fizzDecayGrace || Stacks <= 0) { decayTimer = 0f; return; }
            decayTimer += Time.fixedDeltaTime;
            if (decayTimer >= StaticValues.fizzDecayInterval) { decayTimer = 0f; body.RemoveBuff(Buffs.fizz); }
        }
    }
}
