/*
 * Holds a set of static events that other code raises through one-line wrapper methods, and a
 * helper that reads which passive a body has equipped. Each Raise method invokes its event with
 * the null-conditional operator, so raising an event that nobody subscribes to does nothing.
 * AltPassive.Of scans the body's skill slots for the one named by SkillSlotName and maps its skill
 * definition's name to a PassiveKind.
 */
using System;
using RoR2;

namespace PepsimanMod.Components
{
    // This mod's own action events.
    public static class AltEvents
    {
        public static event Action<CharacterBody> CounterCanHit;
        public static event Action<CharacterBody, int> Strike;
        public static event Action<CharacterBody, int> SlideEnded;
        public static event Action<CharacterBody> FizzMaxed;
        public static event Action<CharacterBody, float> CanHealed;
        public static event Action<CharacterBody> CanCollected;
        public static event Action<CharacterBody, int> MachineHit;
        public static event Action<CharacterBody> ArmoredHit;
        public static event Action<CharacterBody> Dodged;
        public static event Action<CharacterBody> Jumped;

        /// <summary>
        /// Handlers run synchronously, in subscription order, on the caller's thread; an exception
        /// thrown by one handler stops the handlers after it.
        /// </summary>
        public static void RaiseCounterCanHit(CharacterBody b) => CounterCanHit?.Invoke(b);
        public static void RaiseStrike(CharacterBody b, int n) => Strike?.Invoke(b, n);
        public static void RaiseSlideEnded(CharacterBody b, int n) => SlideEnded?.Invoke(b, n);
        public static void RaiseFizzMaxed(CharacterBody b) => FizzMaxed?.Invoke(b);
        public static void RaiseCanHealed(CharacterBody b, float hp) => CanHealed?.Invoke(b, hp);
        public static void RaiseCanCollected(CharacterBody b) => CanCollected?.Invoke(b);
        public static void RaiseMachineHit(CharacterBody b, int machineId) => MachineHit?.Invoke(b, machineId);
        public static void RaiseArmoredHit(CharacterBody b) => ArmoredHit?.Invoke(b);
        public static void RaiseDodged(CharacterBody b) => Dodged?.Invoke(b);
        public static void RaiseJumped(CharacterBody b) => Jumped?.Invoke(b);
    }

    // Which passive the player has equipped; NeverStops unless another one is selected.
    public enum PassiveKind { NeverStops, CanCollector, Hurdler }

    public static class AltPassive
    {
        public const string SkillSlotName = "PepsimanPassive";

        /// <summary>
        /// A null or destroyed body, no matching slot, an empty slot or an unrecognized skill name
        /// all fall through to NeverStops.
        /// </summary>
        public static PassiveKind Of(CharacterBody body)
        {
            if (!body) return PassiveKind.NeverStops;
            foreach (GenericSkill gs in body.GetComponents<GenericSkill>())
            {
                // Slots with another name or no skill definition are skipped, and the first
                // matching slot whose skill name is recognized decides the result.
                if (gs.skillName != SkillSlotName || !gs.skillDef) continue;
                string name = gs.skillDef.skillName;
                if (name == "PEPSIMAN_PASSIVE_COLLECTOR_NAME") return PassiveKind.CanCollector;
                if (name == "PEPSIMAN_PASSIVE_HURDLER_NAME") return PassiveKind.Hurdler;
            }
            return PassiveKind.NeverStops;
        }
    }
}
