/*
 * Drops a vending machine from above a landing spot and resolves its impact. Start hides the
 * collider, raises the visual 45 units and draws a blue beam and a red ring as a telegraph. Update
 * lowers the visual along an ease-in curve and pulses the telegraph until progress reaches 1, then
 * calls Land. While the machine falls, FixedUpdate on the server fires a small blast at the
 * visual's height, and each health component it hits is recorded so it is hit only once. Land
 * fires the full-radius blast, may grant Fizz bursts, schedules a follow-up drop, spawns effects
 * and scatters health cans for every living player.
 */
using System.Collections.Generic;
using EntityStates;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    public class PepsiMachineDrop : MonoBehaviour
    {
        /// <summary>
        /// Progress runs from 0 to 1 over this many seconds, so the machine lands 0.85 s after
        /// Start.
        /// </summary>
        public const float fallTime = 0.85f;
        public const float fallHeight = 45f;
        private const float pathRadius = 2.4f;
        /// <summary>
        /// Path hits deal 60% of damage; AnimateTelegraph also uses this value as the beam's base
        /// brightness.
        /// </summary>
        private const float pathDamageFraction = 0.6f;

        /// <summary>
        /// Scales Radius, which sets the landing blast and the ring, and the visual's scale in
        /// Start; pathRadius is not scaled.
        /// </summary>
        public float sizeScale = 1f;
        // Can pairs in the payout per stack; zero for follow-up drops.
        [System.NonSerialized]
        public int cansPerPair = 2;
        [System.NonSerialized]
        public float followUpDamageScale = 1f;
        [System.NonSerialized]
        public float canExplodeDamage;
        // Vending Apocalypse: a champion under the landing explosion gives every player a
        // Fizz burst — one burst per landing.
        [System.NonSerialized]
        public bool championFizzBurst;
        [System.NonSerialized]
        public GameObject followUpPrefab;
        [System.NonSerialized]
        public float followUpDelay;

        [System.NonSerialized]
        public GameObject ownerObject;
        [System.NonSerialized]
        public TeamIndex team;
        [System.NonSerialized]
        public float damage;
        [System.NonSerialized]
        public bool crit;
        [System.NonSerialized]
        public int stacks;

        private Transform visual;
        private BoxCollider col;
        /// <summary>
        /// Filled only on the server, because FixedUpdate returns early elsewhere; the path blast's
        /// filter reads it.
        /// </summary>
        private readonly HashSet<HealthComponent> pathHit = new HashSet<HealthComponent>();
        private float t0;
        /// <summary>
        /// Set once in Land and stops both Update and FixedUpdate, so Land runs a single time.
        /// </summary>
        private bool landed;

        // The telegraph line-renderers are kept and animated: a blue beam along the fall
        // axis and a red ring at the landing zone, pulsing while the machine falls.
        private LineRenderer beam;
        private LineRenderer ring;

        private float Radius => StaticValues.machineRadius * sizeScale;

        private void Start()
        {
            // Progress is measured from this time.
            t0 = Time.time;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine drop spawned at " + transform.position.ToString("F1") + " (server " + NetworkServer.active + ", visual " + (transform.Find("Visual") != null) + ")");
            visual = transform.Find("Visual");
            col = GetComponent<BoxCollider>();
            // The collider stays off during the fall and is enabled in Land, so the machine is
            // solid only once grounded.
            if (col) col.enabled = false;
            if (visual)
            {
                visual.localPosition = Vector3.up * fallHeight;
                visual.localScale *= sizeScale;
            }
            BuildTelegraph();
        }

        /// <summary>
        /// Example: 0.425 s after Start gives 0.5; the clamp makes sure Update eventually sees
        /// exactly 1.
        /// </summary>
        private float Progress => Mathf.Clamp01((Time.time - t0) / fallTime);

        /// <summary>
        /// Quadratic ease: t 0 gives 45, t 0.5 gives 33.75, t 1 gives 0, so the drop starts slow
        /// and speeds up.
        /// </summary>
        private float HeightAbove(float t)
        {
            return fallHeight * (1f - t * t);
        }

        private void Update()
        {
            if (landed) return;
            float t = Progress;
            if (visual)
            {
                visual.localPosition = Vector3.up * HeightAbove(t);
                // Spins the visual 120 degrees per second around its vertical axis.
                visual.Rotate(0f, 120f * Time.deltaTime, 0f);
            }
            AnimateTelegraph(t);
            if (t >= 1f) Land();
        }

        // The path damages every enemy the machine passes through, once each.
        private void FixedUpdate()
        {
            // A damage of zero or less turns off the path blast entirely.
            if (landed || !NetworkServer.active || damage <= 0f) return;
            float h = HeightAbove(Progress);
            // The blast centre sits 0.9 units above the visual's current height.
            Vector3 center = transform.position + Vector3.up * (h + 0.9f);
            var attack = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = center,
                radius = pathRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage * pathDamageFraction,
                baseForce = 0f,
                bonusForce = Vector3.down * 3500f,
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                losType = BlastAttack.LoSType.None,
                filterCallback = delegate (BlastAttack.BlastAttackFilterStruct f) { return !pathHit.Contains(f.healthComponent); }
            };
            // Fires on every physics step; only the pathHit filter keeps a target from being
            // damaged on each step.
            BlastAttack.Result result = attack.Fire();
            if (result.hitPoints != null)
            {
                foreach (BlastAttack.HitPoint hp in result.hitPoints)
                {
                    // Hit points without a hurt box or health component are not recorded.
                    if (hp.hurtBox && hp.hurtBox.healthComponent)
                        pathHit.Add(hp.hurtBox.healthComponent);
                }
            }
        }

        private void Land()
        {
            landed = true;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine landed at " + transform.position.ToString("F1") + " (server " + NetworkServer.active + ", path hits " + pathHit.Count + ")");
            if (visual) visual.localPosition = Vector3.zero;
            if (col) col.enabled = true;
            // The telegraph is removed on landing; OnDestroy repeats this in case the drop is
            // destroyed mid-fall.
            if (beam) Destroy(beam.gameObject);
            if (ring) Destroy(ring.gameObject);

            // The impact sound plays on every instance, client or server.
            Sfx.Play("machine_impact", transform.position, 1.2f, 0.06f, 0f);
            // Clients stop here; the blast, follow-up, effects and cans come from the server, and
            // the effects are spawned with transmit set to true.
            if (!NetworkServer.active) return;

            var landing = new BlastAttack
            {
                attacker = ownerObject,
                inflictor = gameObject,
                teamIndex = team,
                position = transform.position,
                radius = Radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = damage,
                baseForce = 1800f,
                bonusForce = Vector3.up * 1200f,
                crit = crit,
                procCoefficient = 1f,
                damageType = DamageType.Stun1s,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            BlastAttack.Result result = landing.Fire();

            if (championFizzBurst && result.hitPoints != null)
                FizzBurstIfChampion(result);

            // A follow-up machine drops after a delay.
            if (followUpPrefab)
                Invoke(nameof(SpawnFollowUp), followUpDelay);

            GameObject explosion = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            if (explosion)
                EffectManager.SpawnEffect(explosion, new EffectData { origin = transform.position, scale = Radius }, true);
            GameObject impactVfx = EntityStates.CaptainSupplyDrop.HitGroundState.effectPrefab;
            if (impactVfx)
                EffectManager.SpawnEffect(impactVfx, new EffectData { origin = transform.position, scale = 2f }, true);

            // cansPerPair of zero skips payout; for example, if CanPairs returned 3 with
            // cansPerPair 2, each living player would get 6 cans.
            int pairs = cansPerPair > 0 ? StaticValues.CanPairs(stacks) : 0;
            int canCount = pairs * cansPerPair;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] machine impact: stacks " + stacks + ", damage " + damage.ToString("F0") + ", can pairs per player " + pairs + ", health cans per player " + canCount + ", players " + PlayerCharacterMasterController.instances.Count);
            // Players with no body or a dead body are skipped; their cans still spawn around the
            // machine, not around them.
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = pcmc.master ? pcmc.master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive)
                {
                    for (int i = 0; i < canCount; i++)
                        SpawnCan(body, i, canCount);
                }
            }
        }

        private void SpawnCan(CharacterBody owner, int index, int count)
        {
            // Spreads count cans evenly around a circle with up to 0.4 radians of jitter; with 4
            // cans, index 1 sits near a quarter turn. count is never zero here, since the loop
            // only runs when canCount is positive.
            float angle = (float)index / count * Mathf.PI * 2f + Random.value * 0.4f;
            // Each can lands between 2.8 and 3.8 units from the centre and 1.2 units up.
            Vector3 at = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (2.8f + Random.value) + Vector3.up * 1.2f;
            GameObject can = Object.Instantiate(Modules.Prefabs.healthCanPrefab, at, Quaternion.identity);
            PepsiPickup pickup = can.GetComponent<PepsiPickup>();
            pickup.owner = owner;
            pickup.barrier = false;
            if (canExplodeDamage > 0f)
            {
                pickup.explodeDamage = canExplodeDamage;
                pickup.explodeAttacker = ownerObject;
                pickup.explodeTeam = team;
            }
            // The pickup's fields are set before it is spawned on the network.
            NetworkServer.Spawn(can);
        }

        private void SpawnFollowUp()
        {
            // Invoke fires after the delay, so server state and the prefab are checked again.
            if (!NetworkServer.active || !followUpPrefab) return;
            GameObject next = Object.Instantiate(followUpPrefab, transform.position, transform.rotation);
            PepsiMachineDrop fall = next.GetComponent<PepsiMachineDrop>();
            // These fields are NonSerialized, so Instantiate does not copy them; followUpPrefab
            // stays null on the new drop and the chain ends after one follow-up.
            fall.ownerObject = ownerObject;
            fall.team = team;
            fall.damage = damage * followUpDamageScale;
            fall.crit = crit;
            fall.stacks = 0; // the follow-up pays out no cans
            // Must be set explicitly because the new instance starts from the field's initial
            // value of 2.
            fall.cansPerPair = 0;
            fall.championFizzBurst = championFizzBurst;
            NetworkServer.Spawn(next);
        }

        // Vending Apocalypse: if a champion or boss is under the blast, every player with a
        // FizzTracker gets one Fizz burst.
        private void FizzBurstIfChampion(BlastAttack.Result result)
        {
            // Stops at the first champion or boss; any number of them still gives each player a
            // single burst.
            bool hit = false;
            foreach (BlastAttack.HitPoint hp in result.hitPoints)
            {
                CharacterBody victim = hp.hurtBox && hp.hurtBox.healthComponent ? hp.hurtBox.healthComponent.body : null;
                if (victim && (victim.isChampion || victim.isBoss)) { hit = true; break; }
            }
            if (!hit) return;
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = pcmc.master ? pcmc.master.GetBody() : null;
                // Players whose body has no FizzTracker are skipped.
                if (body && body.TryGetComponent(out FizzTracker fizz))
                    fizz.Add(ScepterValues.championFizzBurst);
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] Vending Apocalypse hit a champion: Fizz burst +" + ScepterValues.championFizzBurst);
        }

        private void BuildTelegraph()
        {
            Material coreMat = Art.LineMaterial(StaticValues.pepsiBlue);
            Material ringMat = Art.LineMaterial(StaticValues.pepsiRed);

            beam = MakeLine("PepsiBeam", coreMat, 2, 0.7f);
            beam.SetPosition(0, transform.position + Vector3.up * 0.2f);
            // The beam runs from just above the ground to 120 units up, higher than the 45-unit
            // fall start.
            beam.SetPosition(1, transform.position + Vector3.up * 120f);

            ring = MakeLine("PepsiRing", ringMat, 48, 0.3f);
            // Loop joins the last of the 48 points back to the first; because the whole vector is
            // multiplied by Radius, the ring's height is 0.25 times Radius.
            ring.loop = true;
            for (int i = 0; i < 48; i++)
            {
                float angle = i / 48f * Mathf.PI * 2f;
                // Positions are computed once from the landing spot and are not updated
                // afterwards.
                ring.SetPosition(i, transform.position + new Vector3(Mathf.Cos(angle), 0.25f, Mathf.Sin(angle)) * Radius);
            }
        }

        /// <summary>
        /// Lines use world space, so their points stay put regardless of this object's transform.
        /// </summary>
        private static LineRenderer MakeLine(string name, Material mat, int points, float width)
        {
            GameObject go = new GameObject(name);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.sharedMaterial = mat;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void AnimateTelegraph(float t)
        {
            // Pulse swings between 0.1 and 1.0, at 24 radians per second.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 24f);
            if (beam)
            {
                // The beam whitens as the fall progresses; its brightness factor ranges from 0.68
                // to 1.4 with the pulse.
                Art.SetLineColor(beam.sharedMaterial, Color.Lerp(StaticValues.pepsiBlue, Color.white, t) * (pathDamageFraction + 0.8f * pulse));
                // The beam widens from 0.5 at spawn to 1.6 at landing.
                beam.widthMultiplier = Mathf.Lerp(0.5f, 1.6f, t);
            }
            if (ring)
            {
                // The ring has no fall dependence; it only flashes toward white with the pulse.
                Art.SetLineColor(ring.sharedMaterial, Color.Lerp(StaticValues.pepsiRed, Color.white, pulse));
            }
        }

        private void OnDestroy()
        {
            // The telegraph lines are separate root objects, so they are not destroyed along with
            // this one unless done here.
            if (beam) Destroy(beam.gameObject);
            if (ring) Destroy(ring.gameObject);
        }
    }
}
