/*
 * Resolves one melee strike on the host. Strike fires a BlastAttack around a point, then walks the
 * distinct health components it hit, nearest first. Each one's fizz and barrier reward is scaled
 * down by its rank, and each live body is passed to CarryTarget. Callers that chain strikes can
 * share one HashSet and one BarrierBudget across calls, so each target is hit once and the total
 * barrier stays capped. It returns how many distinct targets were hit.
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
        public static bool Debug;

        /// <summary>
        /// Per-strike tuning: damage is a coefficient on the attacker's damage stat, and the three
        /// carry fields go straight to CarryTarget.Apply.
        /// </summary>
        public struct Hit
        {
            public float damageCoefficient;
            public float fizzPerHit;
            public float carryDuration;
            public bool holdAir;
            public float launchSpeed;
            public bool grantBarrier;
            public float force;
            public DamageType damageType;
        }

        // Shared by every strike in a combo, so the barrier a combo grants is capped as a whole
        // instead of stacking per strike.
        public class BarrierBudget
        {
            /// <summary>
            /// Barrier still grantable, in fractions of the attacker's full health; Strike
            /// subtracts what it grants and never grants more than is left.
            /// </summary>
            public float remaining;
            public BarrierBudget(float amount) { remaining = amount; }
        }

        public static int Strike(CharacterBody attacker, Vector3 center, float radius, Hit hit, HashSet<HealthComponent> alreadyHit = null, BarrierBudget budget = null)
        {
            if (!NetworkServer.active || !attacker)
            {
                return 0;
            }

            // There is no falloff and no line-of-sight check, so every target in the radius takes
            // full damage; without a team component the attacker counts as Player team.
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
            // Targets already in the shared set are filtered out before any damage lands.
            if (alreadyHit != null)
            {
                blast.filterCallback = delegate(BlastAttack.BlastAttackFilterStruct f) { return !alreadyHit.Contains(f.healthComponent); };
            }
            var result = blast.Fire();
            if (Debug)
            {
                PepsimanPlugin.Log.LogInfo("[Strike] center " + center.ToString("F1") + " radius " + radius.ToString("F1") + " damage " + blast.baseDamage.ToString("F0") + " -> hits " + result.hitCount);
            }
            if (result.hitCount <= 0 || result.hitPoints == null)
            {
                return 0;
            }

            // Points without a health component are dropped and the rest are sorted nearest first,
            // so the closest target gets rank one.
            var points = new List<BlastAttack.HitPoint>(result.hitPoints);
            points.RemoveAll(delegate(BlastAttack.HitPoint p)
            {
                return !p.hurtBox || !p.hurtBox.healthComponent;
            });
            points.Sort(delegate(BlastAttack.HitPoint a, BlastAttack.HitPoint b)
            {
                return a.distanceSqr.CompareTo(b.distanceSqr);
            });

            var hurtboxes = new List<HealthComponent>();
            var tracker = attacker.GetComponent<FizzTracker>();
            float fizz = 0f;
            float barrier = 0f;
            foreach (var point in points)
            {
                var hcomp = point.hurtBox.healthComponent;
                // A target can report several hurtboxes; only its nearest one counts.
                if (hurtboxes.Contains(hcomp))
                {
                    continue;
                }
                hurtboxes.Add(hcomp);
                alreadyHit?.Add(hcomp);
                // Rank n scales by falloff^(n-1) but never below the floor; were the falloff 0.5
                // and the floor 0.2, the first four targets would scale 1, 0.5, 0.25 and 0.2.
                float scale = Mathf.Max(StaticValues.multiTargetFloor, Mathf.Pow(StaticValues.multiTargetFalloff, hurtboxes.Count - 1));
                fizz += hit.fizzPerHit * scale;
                if (hit.grantBarrier)
                {
                    barrier += StaticValues.barrierPerHit * scale;
                }
                if (hcomp.alive && hcomp.body)
                {
                    CarryTarget.Apply(hcomp.body, attacker, hit.carryDuration, hit.holdAir, hit.launchSpeed);
                }
            }

            if (tracker)
            {
                tracker.Add(fizz * AltHooks.FizzGainScale(attacker));
            }
            if (hurtboxes.Count > 0)
            {
                AltEvents.RaiseStrike(attacker, hurtboxes.Count);
            }
            if (barrier > 0f && attacker.healthComponent)
            {
                // Caps apply in order, swing cap then budget: with 0.03 left in the budget, a 0.05
                // swing grants 0.03 of full health and leaves 0, so later strikes sharing it add
                // nothing.
                barrier = Mathf.Min(barrier, StaticValues.barrierSwingCap);
                if (budget != null)
                {
                    barrier = Mathf.Min(barrier, budget.remaining);
                    budget.remaining -= barrier;
                }
                attacker.healthComponent.AddBarrier(attacker.healthComponent.fullHealth * barrier);
            }
            // Still reached when every reported hit lacked a health component, since only an empty
            // blast result returns early.
            if (hit.holdAir)
            {
                attacker.AddTimedBuff(Buffs.airHold, StaticValues.airHoldDuration);
            }

            return hurtboxes.Count;
        }
    }
}
