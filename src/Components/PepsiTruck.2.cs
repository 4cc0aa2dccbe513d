/*
 * Moves a truck along its spawn heading and, on the server, damages enemies around it. Start
 * records the start point, the flat heading and the start time. Update computes the position from
 * elapsed time instead of stepping it, so each frame's position does not depend on earlier frames.
 * FixedUpdate fires a blast every 0.08 s. hitSet is filled from each blast's results, and the
 * blast's filter uses it to skip anyone already hit.
 */
using System;
using System.Collections.Generic;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // A Pepsi truck drives along the spawn direction, following the ground,
    // and blasts enemies around it, each at most once. Damage is dealt on the
    // server only.
    public class PepsiTruck : MonoBehaviour
    {
        [NonSerialized]
        public GameObject ownerObject;
        [NonSerialized]
        public TeamIndex team;
        [NonSerialized]
        public float damage;
        [NonSerialized]
        public bool crit;

        const float Speed = 42f;
        const float BlastRadius = 3.2f;

        Vector3 start, dir;
        float t0, tick;
        readonly HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();

        void Start()
        {
            start = transform.position;
            // Horizontal direction only: the truck rides the ground.
            dir = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
            t0 = Time.time;
            Sfx.Play("machine_throw", transform.position, 1.2f, 0.06f);
        }

        Vector3 Position(float t)
        {
            // Example: 2 s after start, the truck is 84 units along dir at 42 units per second.
            Vector3 pos = start + dir * (Speed * t);
            // Follow terrain like a grounded vehicle.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 30f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                pos.y = hit.point.y;
            // The ray starts 6 units above and reaches 24 units below. With no ground in that
            // span, the truck keeps its start height.
            return pos;
        }

        void Update()
        {
            transform.position = Position(Time.time - t0);
        }

        void FixedUpdate()
        {
            // Zero or negative damage turns the blasts off, and so does running anywhere but the
            // server.
            if (!NetworkServer.active || damage <= 0f) return;
            tick -= Time.fixedDeltaTime;
            if (tick > 0f) return;
            tick = 0.08f;

            BlastAttack blast = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = transform.position + Vector3.up * 1.4f,
                radius = BlastRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = 3500f,
                bonusForce = dir * 3000f + Vector3.up * 1500f,
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                filterCallback = (ref BlastAttack.BlastAttackFilterStruct f) => !hitSet.Contains(f.healthComponent),
            };
            BlastAttack.Result result = blast.Fire();
            // Hits are recorded after firing, so the filter excludes them from the next blast on.
            if (result.hitPoints != null)
                foreach (BlastAttack.HitPoint hp in result.hitPoints)
                    if (hp.hurtBox && hp.hurtBox.healthComponent) hitSet.Add(hp.hurtBox.healthComponent);
        }
    }
}
