/*
 * Resolves one melee strike on the server as an area hit. Strike can first stretch its radius
 * toward a flyer, then fires a BlastAttack with no falloff and no line-of-sight check. It walks
 * the hit points nearest first and counts each health component once, adding fizz and barrier with
 * a weight that shrinks for each further target. Afterwards it feeds the attacker's FizzTracker,
 * raises the strike events and grants barrier under a per-swing cap and an optional shared budget.
 * The static lists are cleared at the start of each call, so one Strike must finish before the
 * next uses them.
 */
using System.Collections.Generic;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public static class Melee
    {
        /// <summary>
        /// Turns on per-strike logging here; Parry reads it as well.
        /// </summary>
        public static bool Debug;

        //Reused scratch buffers. Zero GC per swing and per beam tick.
        static readonly List<BlastAttack.HitPoint> points = new List<BlastAttack.HitPoint>(16);
        static readonly List<HealthComponent> seen = new List<HealthComponent>(16);

        /// <summary>
        /// Sorting ascending by squared distance makes the first hit point seen for each body its
        /// nearest hurtbox.
        /// </summary>
        static readonly System.Comparison<BlastAttack.HitPoint> byDistance =
            (a, b) => a.distanceSqr.CompareTo(b.distanceSqr);

        //Per swing barrier cap, passed in by reference so every strike of one swing
        //draws the same pool down.
        public class BarrierBudget
        {
            /// <summary>
            /// Each strike subtracts the barrier it grants, so later strikes of the same swing get
            /// whatever is left.
            /// </summary>
            public float remaining;
            public BarrierBudget(float amount) { remaining = amount; }
        }

        public struct Hit
        {
            public float damageCoefficient;
            /// <summary>
            /// The fizz gained for the first target; later targets add this times their weight.
            /// </summary>
            public float fizzPerHit;
            /// <summary>
            /// A positive value here or in launchSpeed sends each living target to
            /// CarryTarget.Apply.
            /// </summary>
            public float carryDuration;
            public bool holdAir;
            public float launchSpeed;       //launches targets airborne
            public bool grantBarrier;
            public float force;
            public DamageType damageType;
            public bool verticalAssist;     //widen the sweep toward airborne targets
        }

        /// <summary>
        /// Returns the number of distinct bodies hit. It returns 0 on clients, with no attacker, or
        /// when the blast hits nothing.
        /// </summary>
        public static int Strike(CharacterBody attacker, Vector3 center, float radius,
            Hit hit, HashSet<HealthComponent> alreadyHit = null, BarrierBudget budget = null)
        {
            if (!NetworkServer.active || !attacker) return 0;

            //Widen the sweep toward the nearest airborne enemy within reach.
            if (hit.verticalAssist)
                radius = FlyerAssist.GrownRadius(attacker, center, radius, PepsimanPlugin.FlyerReach);

            // Without a team component the blast falls back to the Player team.
            var blast = new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                position = center,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = attacker.damage * hit.damageCoefficient,
                baseForce = hit.force,
                crit = attacker.RollCrit(),
                procCoefficient = 1f,
                damageType = hit.damageType,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                losType = BlastAttack.LoSType.None
            };

            //Shared set so a beam never hits the same target twice in one tick.
            if (alreadyHit != null)
                blast.filterCallback = f => !alreadyHit.Contains(f.healthComponent);

            var result = blast.Fire();
            if (Debug)
            {
                PepsimanPlugin.Log.LogInfo("[Strike] center " + center.ToString("F1") + " radius " + radius.ToString("F1")
                          + " damage " + blast.baseDamage.ToString("F0")
                          + " -> hits " + result.hitCount);
            }
            if (result.hitCount <= 0 || result.hitPoints == null) return 0;

            points.Clear();
            seen.Clear();

            // Hit points without a hurtbox and health component are dropped before sorting.
            foreach (var p in result.hitPoints)
                if (p.hurtBox && p.hurtBox.healthComponent) points.Add(p);
            points.Sort(byDistance);

            attacker.TryGetComponent(out FizzTracker fizz);

            float gain = 0f;
            float barrier = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                var target = points[i].hurtBox.healthComponent;
                if (seen.Contains(target)) continue;   //only the nearest hurtbox of each body counts
                seen.Add(target);
                alreadyHit?.Add(target);

                //Diminishing returns: each further target counts less, down to a floor.
                float weight = Mathf.Max(StaticValues.multiTargetFloor, Mathf.Pow(StaticValues.multiTargetFalloff, seen.Count - 1));
                // The weight uses the target's rank, not its distance. If the falloff were 0.5 and
                // the floor 0.2, the ranks would weigh 1, 0.5, 0.25, 0.2, 0.2.
                gain += hit.fizzPerHit * weight;
                if (hit.grantBarrier) barrier += StaticValues.barrierPerHit * weight;

                // Dead targets still add fizz and barrier but are not carried or launched.
                if (target.alive && target.body && (hit.carryDuration > 0f || hit.launchSpeed > 0f))
                    CarryTarget.Apply(target.body, attacker, hit.carryDuration, hit.holdAir, hit.launchSpeed);
            }

            int count = seen.Count;
            if (fizz) fizz.Add(gain * AltHooks.FizzGainScale(attacker));

            if (count > 0) { AltEvents.RaiseStrike(attacker, count); AltHooks.OnStrike(attacker); }

            if (barrier > 0f && attacker.healthComponent)
            {
                // Barrier is scaled, then capped per swing, then limited by the shared budget, and
                // last passed through FizzTracker.GrantBarrier. The result is a fraction of full
                // health, so 0.1 on a 200 health attacker adds 20.
                barrier = Mathf.Min(barrier * AltHooks.BarrierScale(attacker), StaticValues.barrierSwingCap);
                if (budget != null)
                {
                    barrier = Mathf.Min(barrier, budget.remaining);
                    budget.remaining -= barrier;
                }
                if (fizz) barrier = fizz.GrantBarrier(barrier);
                if (barrier > 0f) attacker.healthComponent.AddBarrier(attacker.healthComponent.fullHealth * barrier);
            }

            // This is reached only when the blast hit something, even if no hit point had a health
            // component.
            if (hit.holdAir) attacker.AddTimedBuff(Buffs.airHold, StaticValues.airHoldDuration);

            return count;
        }
    }
}
