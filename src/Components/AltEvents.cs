/*
 * Static event hub for Pepsiman gameplay moments. Game code calls a Raise method, which passes the
 * body and any count or amount to every handler attached to the matching event. The achievement
 * trackers attach handlers while installed and detach them afterwards. Because the events are
 * static, a handler that is never removed stays attached.
 */
using System;
using RoR2;

namespace PepsimanMod.Components
{
    public static class AltEvents
    {
        public static event Action<CharacterBody> CounterCanHit;
        public static event Action<CharacterBody, int> Strike;
        public static event Action<CharacterBody, int> SlideEnded;
        public static event Action<CharacterBody> FizzMaxed;
        public static event Action<CharacterBody, float> CanHealed;
        public static event Action<CharacterBody> CanCollected;
        public static event Action<CharacterBody, int> MachineHit; // arg = machine id
        public static event Action<CharacterBody> ArmoredHit;
        public static event Action<CharacterBody> Dodged;
        public static event Action<CharacterBody> Jumped;

        /// <summary>
        /// The null-conditional invoke makes raising an event with no subscribers a no-op instead
        /// of a null reference.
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
}
