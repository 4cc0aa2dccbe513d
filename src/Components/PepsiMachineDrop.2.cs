/*
 * Runs one falling vending machine from spawn to impact. Start lifts the visual to fallHeight,
 * disables the collider and draws a beam and a ground ring. Update lowers the visual along an
 * accelerating curve until fallTime has passed, then calls Land once. While it falls, the server's
 * FixedUpdate hits whatever the machine passes, each target once. On landing the collider turns on
 * and the telegraph is removed; the server then fires the full-damage impact blast and spawns
 * health cans around the point for every living player.
 */
using System.Collections.Generic;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public class PepsiMachineDrop : MonoBehaviour
    {
        public const float fallTime = 0.85f;
        public const float fallHeight = 45f;

        [System.NonSerialized]
        public GameObject ownerObject;
        [System.NonSerialized]
        public TeamIndex team;
        /// <summary>
        /// Full impact damage; the path blast deals pathDamageFraction of it, and a value of zero
        /// or less turns path hits off.
        /// </summary>
        [System.NonSerialized]
        public float damage;
        [System.NonSerialized]
        public bool crit;
        /// <summary>
        /// Passed to StaticValues.CanPairs at landing to decide how many cans each player gets.
        /// </summary>
        [System.NonSerialized]
        public int stacks;

        private Transform visual;
        private BoxCollider col;
        private float t0;
        private bool landed;
        private LineRenderer beam;
        private LineRenderer ring;
        /// <summary>
        /// Health components already struck mid-fall; only the path blast filters on this set, so a
        /// path victim can still take the landing hit.
        /// </summary>
        private readonly HashSet<HealthComponent> pathHit = new HashSet<HealthComponent>();
        // Tight column: the machine's point is victims in the beam, not collateral.
        private const float pathRadius = 2.4f;
        /// <summary>
        /// Share of damage dealt by path hits: 1000 damage gives 600 per path hit.
        /// </summary>
        private const float pathDamageFraction = 0.6f;

        private void Start()
        {
            t0 = Time.time;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine drop spawned at " + transform.position.ToString("F1") + " (server " + NetworkServer.active + ", visual " + (transform.Find("Visual") != null) + ")");
            visual = transform.Find("Visual");
            col = GetComponent<BoxCollider>();
            if (col)
            {
                col.enabled = false;
            }
            if (visual)
            {
                visual.localPosition = Vector3.up * fallHeight;
            }
            BuildTelegraph();
        }

        /// <summary>
        /// Fraction of the fall elapsed, clamped so it holds at 1 once fallTime seconds have
        /// passed.
        /// </summary>
        private float Progress { get { return Mathf.Clamp01((Time.time - t0) / fallTime); } }

        /// <summary>
        /// Quadratic ease-in, so the drop starts slow and speeds up: at t = 0.5 the visual is 45 ×
        /// 0.75 = 33.75 units up, at t = 1 it is on the ground.
        /// </summary>
        private float HeightAbove(float t)
        {
            return fallHeight * (1f - t * t);
        }

        private void Update()
        {
            // Once landed, both Update and FixedUpdate return early, so Land cannot run twice.
            if (landed)
            {
                return;
            }
            float p = Progress;
            if (visual)
            {
                visual.localPosition = Vector3.up * HeightAbove(p);
                visual.Rotate(0f, 120f * Time.deltaTime, 0f, Space.World);
            }
            AnimateTelegraph(p);
            if (p >= 1f)
            {
                Land();
            }
        }

        // Host-side: anything the machine passes through mid-fall is hit once.
        private void FixedUpdate()
        {
            if (landed || !NetworkServer.active || damage <= 0f)
            {
                return;
            }
            // The blast follows the visual's current height, 0.9 units above its pivot, and is
            // computed from the same clock as Update.
            var center = transform.position + Vector3.up * (HeightAbove(Progress) + 0.9f);
            var blast = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = center,
                radius = pathRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage * pathDamageFraction,
                baseForce = 0f,
                bonusForce = Vector3.down * 3500f, // press the victim down toward the floor
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                losType = BlastAttack.LoSType.None,
                filterCallback = delegate(BlastAttack.BlastAttackFilterStruct f) { return !pathHit.Contains(f.healthComponent); }
            };
            var result = blast.Fire();
            // Recording every hurt health component limits each one to a single path hit across
            // all physics steps.
            if (result.hitPoints != null)
            {
                foreach (var point in result.hitPoints)
                {
                    if (point.hurtBox && point.hurtBox.healthComponent)
                    {
                        pathHit.Add(point.hurtBox.healthComponent);
                    }
                }
            }
        }

        private void Land()
        {
            landed = true;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine landed at " + transform.position.ToString("F1") + " (server " + NetworkServer.active + ", path hits " + pathHit.Count + ")");
            if (visual)
            {
                // The visual snaps to the root and the collider turns on only now, so the machine
                // blocks nothing while falling.
                visual.localPosition = Vector3.zero;
            }
            if (col)
            {
                col.enabled = true;
            }
            if (beam)
            {
                Destroy(beam.gameObject);
            }
            if (ring)
            {
                Destroy(ring.gameObject);
            }
            Sfx.Play("machine_impact", transform.position, 1.2f, 0.06f, 0f);
            // Sound and telegraph cleanup run on every peer; damage, effects and cans run only on
            // the server.
            if (!NetworkServer.active)
            {
                return;
            }

            // This blast has no hit filter and pushes targets outward and upward, unlike the path
            // blast's downward press.
            var blast = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = transform.position,
                radius = StaticValues.machineRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = 1800f,
                bonusForce = Vector3.up * 1200f,
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.Fire();

            // Stock explosion effects at the impact point.
            var omni = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            if (omni)
            {
                EffectManager.SpawnEffect(omni, new EffectData { origin = transform.position, scale = StaticValues.machineRadius }, true);
            }
            var groundHit = EntityStates.CaptainSupplyDrop.HitGroundState.effectPrefab;
            if (groundHit)
            {
                EffectManager.SpawnEffect(groundHit, new EffectData { origin = transform.position, scale = 2f }, true);
            }

            // Health cans for every living player, two per can pair.
            int cans = StaticValues.CanPairs(stacks);
            int healthCans = cans * 2;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine impact: stacks " + stacks + ", damage " + damage.ToString("F0") + ", can pairs per player " + cans + ", health cans per player " + healthCans + ", players " + PlayerCharacterMasterController.instances.Count);
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc.master ? pc.master.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                {
                    continue;
                }
                for (int i = 0; i < healthCans; i++)
                {
                    SpawnCan(body, i, healthCans);
                }
            }
        }

        private void SpawnCan(CharacterBody owner, int index, int count)
        {
            // Cans share the circle evenly with up to 0.4 rad of jitter, so with 4 cans index 1
            // sits near π/2; each lands 2.8 to 3.8 units out and 1.2 units up.
            float angle = (float)index / count * Mathf.PI * 2f + Random.value * 0.4f;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var pos = transform.position + dir * (2.8f + Random.value) + Vector3.up * 1.2f;
            var can = Object.Instantiate(Prefabs.healthCanPrefab, pos, Quaternion.identity);
            var pickup = can.GetComponent<PepsiPickup>();
            // The can is tied to this player's body and set to the non-barrier kind before it is
            // spawned on the network.
            pickup.owner = owner;
            pickup.barrier = false;
            NetworkServer.Spawn(can);
        }

        private void BuildTelegraph()
        {
            // A blue column up to the sky and a red ring marking the landing area.
            var skyMat = Art.LineMaterial(StaticValues.pepsiBlue);
            var groundMat = Art.LineMaterial(StaticValues.pepsiRed);
            beam = MakeLine("PepsiBeam", skyMat, 2, 0.7f);
            // The beam runs from just above the ground to 120 units up.
            beam.SetPosition(0, transform.position + Vector3.up * 0.2f);
            beam.SetPosition(1, transform.position + Vector3.up * 120f);
            ring = MakeLine("PepsiRing", groundMat, 48, 0.3f);
            ring.loop = true;
            for (int i = 0; i < 48; i++)
            {
                float a = i / 48f * Mathf.PI * 2f;
                // The ring traces machineRadius, the impact blast's radius; its height of 0.25 is
                // also scaled by that radius, because the whole vector is multiplied.
                ring.SetPosition(i, transform.position + new Vector3(Mathf.Cos(a), 0.25f, Mathf.Sin(a)) * StaticValues.machineRadius);
            }
        }

        private static LineRenderer MakeLine(string name, Material mat, int points, float width)
        {
            // Each line is a new root object, not a child of the machine, which is why Land and
            // OnDestroy destroy them explicitly.
            var lr = new GameObject(name).AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void AnimateTelegraph(float t)
        {
            // Pulses; the beam whitens and widens toward impact.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 24f);
            // The pulse swings between 0.1 and 1, so the beam's brightness multiplier runs from
            // 0.68 to 1.4; the width set here replaces the 0.7 given at build.
            if (beam)
            {
                Art.SetLineColor(beam.sharedMaterial, Color.Lerp(StaticValues.pepsiBlue, Color.white, t) * (pathDamageFraction + 0.8f * pulse));
                beam.widthMultiplier = Mathf.Lerp(0.5f, 1.6f, t);
            }
            if (ring)
            {
                // The ring flashes between red and near-white with the pulse alone, regardless of
                // fall progress.
                Art.SetLineColor(ring.sharedMaterial, Color.Lerp(StaticValues.pepsiRed, Color.white, pulse));
            }
        }

        private void OnDestroy()
        {
            // Covers removal before landing; after Land the lines are already gone and these
            // checks skip them.
            if (beam)
            {
                Destroy(beam.gameObject);
            }
            if (ring)
            {
                Destroy(ring.gameObject);
            }
        }
    }
}
