/*
 * Moves a truck in a straight horizontal line from its spawn point at 42 units per second,
 * snapping it to the ground below each frame. On the server, every 0.08 s it fires a stunning
 * blast around itself. Each health component it hits is remembered, so the truck damages each
 * target at most once. When convoy is set, every body it hits also gets a timed sticky-soda buff.
 */
using RoR2;
using PepsimanMod.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public class PepsiTruck : MonoBehaviour
    {
        /// <summary>
        /// These fields are set by whoever spawns the truck, before Start and the first FixedUpdate
        /// run.
        /// </summary>
        [System.NonSerialized] public GameObject ownerObject;
        [System.NonSerialized] public TeamIndex team;
        [System.NonSerialized] public float damage;
        [System.NonSerialized] public float forceScale = 1f;
        [System.NonSerialized] public bool crit;
        [System.NonSerialized] public bool convoy;

        private Vector3 start, dir;
        private float t0;
        private float tick;
        private readonly System.Collections.Generic.HashSet<RoR2.HealthComponent> hitSet =
            new System.Collections.Generic.HashSet<RoR2.HealthComponent>();

        private void Start()
        {
            start = transform.position;
            // Forward is flattened onto the ground plane, so a tilted spawn rotation still sends
            // the truck level.
            dir = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
            t0 = Time.time;
            Sfx.Play("machine_throw", transform.position, 1.2f, 0.06f);
        }

        private Vector3 Position(float t)
        {
            // Position is worked out from elapsed time rather than added up each frame; after 0.5
            // s the truck is 21 units out.
            var pos = start + dir * (42f * t);
            // The ray starts 6 units up and reaches 24 units below the path. With no hit, the
            // height stays at the spawn point's y.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out var hit, 30f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                pos.y = hit.point.y;
            }
            return pos;
        }

        private void Update()
        {
            transform.position = Position(Time.time - t0);
        }

        private void FixedUpdate()
        {
            // A damage of zero or less turns the blasts off entirely.
            if (!NetworkServer.active || damage <= 0f) return;
            tick -= Time.fixedDeltaTime;
            if (tick > 0f) return;
            // tick starts at 0, so the first blast fires on the first physics step.
            tick = 0.08f;

            // filterCallback excludes health components already in hitSet, so a target is damaged
            // once even though blasts repeat every tick.
            var attack = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = transform.position + Vector3.up * 1.4f,
                radius = 3.2f,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = 3500f,
                bonusForce = (dir * 3000f + Vector3.up * 1500f) * forceScale,
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                filterCallback = f => !hitSet.Contains(f.healthComponent)
            };
            var result = attack.Fire();
            if (result.hitPoints != null)
            {
                foreach (var hp in result.hitPoints)
                {
                    if (!hp.hurtBox || !hp.hurtBox.healthComponent) continue;
                    // Targets are recorded only after the blast that hit them, which is what the
                    // filter checks on later ticks.
                    hitSet.Add(hp.hurtBox.healthComponent);
                    // In convoy mode, each body hit gets a timed sticky-soda buff lasting
                    // ScepterValues.sodaSeconds.
                    if (convoy && hp.hurtBox.healthComponent.body)
                    {
                        // sticky after a convoy hit
                        hp.hurtBox.healthComponent.body.AddTimedBuff(
                            Buffs.stickySoda, ScepterValues.sodaSeconds);
                        if (Melee.Debug)
                        {
                            PepsimanPlugin.Log.LogInfo($"[Pepsiman] sticky soda on {hp.hurtBox.healthComponent.body.name} (now {hp.hurtBox.healthComponent.body.GetBuffCount(Buffs.stickySoda)})");
                        }
                    }

                }
            }
        }
    }
}
