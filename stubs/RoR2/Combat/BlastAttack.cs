// Stand-in for the game's BlastAttack: a sphere of damage that finds the hurtboxes in range (team, self and
// filterCallback filtering), damages each body once with falloff and force, and returns the hit points.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public struct BlastAttackFilterStruct
        {
            public HurtBox hurtBox;
            public HealthComponent healthComponent;
            public Vector3 hitPosition;
            public float distanceSqr;
        }
        public delegate bool BlastAttackFilter(BlastAttackFilterStruct candidate);

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public LoSType losType;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public bool canRejectForce = true;
        public BlastAttackFilter filterCallback;

        static readonly List<HitPoint> scratch = new List<HitPoint>();

        public Result Fire()
        {
            HitPoint[] hits = CollectHits();
            // Each body takes the blast once, at its nearest hurtbox (hits are sorted nearest first).
            var done = new HashSet<HealthComponent>();
            foreach (HitPoint p in hits)
            {
                HealthComponent h = p.hurtBox.healthComponent;
                if (!done.Add(h) || !h.alive) continue;
                float distance = Mathf.Sqrt(p.distanceSqr);
                float falloff = Falloff(distance);
                Vector3 dir = p.hitPosition - position;
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
                h.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit,
                    force = dir * baseForce * falloff + bonusForce, position = p.hitPosition,
                    procChainMask = procChainMask, procCoefficient = procCoefficient, damageType = damageType,
                    damageColorIndex = damageColorIndex, canRejectForce = canRejectForce,
                });
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }

        float Falloff(float distance)
        {
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - Mathf.Clamp01(distance / Mathf.Max(radius, 1e-4f));
                case FalloffModel.SweetSpot: return distance > radius * 0.5f ? 0.25f : 1f;
                default: return 1f;
            }
        }

        // Every live hurtbox within the sphere that passes the filters, nearest first.
        public HitPoint[] CollectHits()
        {
            scratch.Clear();
            float r2 = radius * radius;
            IReadOnlyList<HurtBox> all = HurtBox.readOnlyInstancesList;
            for (int i = 0; i < all.Count; i++)
            {
                HurtBox hb = all[i];
                if (!hb || !hb.isActiveAndEnabled) continue;
                HealthComponent h = hb.healthComponent;
                if (!h || !h.alive) continue;
                Vector3 point = ClosestPoint(hb, position);
                float d2 = (point - position).sqrMagnitude;
                if (d2 > r2) continue;
                if (!PassesTeamAndSelf(h)) continue;
                if (losType == LoSType.NearestHit && Blocked(point)) continue;
                if (filterCallback != null && !filterCallback(new BlastAttackFilterStruct { hurtBox = hb, healthComponent = h, hitPosition = point, distanceSqr = d2 }))
                    continue;
                Vector3 n = point - position;
                scratch.Add(new HitPoint { hurtBox = hb, hitPosition = point, hitNormal = n.sqrMagnitude > 1e-8f ? -n.normalized : Vector3.up, distanceSqr = d2 });
            }
            scratch.Sort((a, b) => a.distanceSqr.CompareTo(b.distanceSqr));
            return scratch.ToArray();
        }

        bool PassesTeamAndSelf(HealthComponent h)
        {
            bool self = attacker && h.gameObject == attacker;
            switch (attackerFiltering)
            {
                case AttackerFiltering.NeverHitSelf: if (self) return false; break;
                case AttackerFiltering.AlwaysHitSelf: if (self) return true; break;
                case AttackerFiltering.AlwaysHit: return true;
            }
            TeamIndex victimTeam = h.body && h.body.teamComponent ? h.body.teamComponent.teamIndex : TeamIndex.None;
            return teamIndex == TeamIndex.None || victimTeam == TeamIndex.None || victimTeam != teamIndex;
        }

        bool Blocked(Vector3 point)
        {
            Vector3 d = point - position;
            float len = d.magnitude;
            return len > 0.01f && Physics.Raycast(position, d / len, len - 0.01f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // The nearest point of a hurtbox's collider to p (its position when it has none).
        public static Vector3 ClosestPoint(HurtBox hb, Vector3 p)
        {
            Collider c = hb.collider;
            return c ? c.ClosestPoint(p) : hb.transform.position;
        }
    }
}
