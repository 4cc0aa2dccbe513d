// Stand-in for the game's projectiles (RoR2.Projectile): ProjectileManager.FireProjectile spawns a prefab with
// owner, team, damage, force, crit and speed; ProjectileSimple flies it for its lifetime; ProjectileController
// sweeps its path each step and hands the first enemy or world hit to the impact components
// (ProjectileSingleTargetImpact, ProjectileImpactExplosion); the ghost follows the projectile.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        float _speedOverride;
        public float speedOverride { get => _speedOverride; set { useSpeedOverride = true; _speedOverride = value; } }
        public bool useFuseOverride;
        float _fuseOverride;
        public float fuseOverride { get => _fuseOverride; set { useFuseOverride = true; _fuseOverride = value; } }
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procChainMaskOverride;
        public DamageTypeCombo? damageTypeOverride;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
        public HurtBox hurtBox;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager _instance;
        public static ProjectileManager instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                return _instance;
            }
        }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force,
            bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            var info = new FireProjectileInfo
            {
                projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage,
                force = force, crit = crit, damageColorIndex = damageColorIndex, target = target,
            };
            if (speedOverride > 0f) info.speedOverride = speedOverride;
            FireProjectile(info);
        }

        /// <summary>
        /// This stub spawns the projectile directly on every call, while the game's FireProjectile
        /// only does so on the server and otherwise goes through client prediction and a request to
        /// the server.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info) => FireProjectileServer(info);

        public GameObject FireProjectileServer(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return null;
            GameObject go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
                TeamFilter team = controller.teamFilter;
                if (team) team.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            }
            ProjectileDamage dmg = go.GetComponent<ProjectileDamage>();
            if (dmg)
            {
                dmg.damage = info.damage;
                dmg.force = info.force;
                dmg.crit = info.crit;
                dmg.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) dmg.damageType = info.damageTypeOverride.Value;
            }
            if (info.useSpeedOverride) { ProjectileSimple s = go.GetComponent<ProjectileSimple>(); if (s) s.desiredForwardSpeed = info.speedOverride; }
            if (info.useFuseOverride) { ProjectileImpactExplosion e = go.GetComponent<ProjectileImpactExplosion>(); if (e) e.lifetime = info.fuseOverride; }
            ProjectileTargetComponent t = go.GetComponent<ProjectileTargetComponent>();
            if (t && info.target) t.target = info.target.transform;
            NetworkServer.Spawn(go);
            return go;
        }
    }

    /// <summary>
    /// Impacts here come from a raycast against the world layer and a distance check against every
    /// live hurtbox each physics step, whereas the game's projectile controller gets them from
    /// Unity's collision and trigger callbacks.
    /// </summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public Transform ghostTransformAnchor;
        public GameObject owner;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public bool canImpactOnTrigger;
        public bool allowPrediction = true;
        public bool cannotBeDeleted;
        public float radius = 0.25f;
        public ProjectileGhostController ghost { get; private set; }
        public GameObject Networkowner { get => owner; set => owner = value; }
        /// <summary>
        /// Always false in this stub, unlike the game, where client-side predicted copies of a
        /// projectile report true.
        /// </summary>
        public bool isPrediction => false;
        public TeamFilter teamFilter
        {
            get { if (!_teamFilter) _teamFilter = GetComponent<TeamFilter>(); return _teamFilter; }
        }
        TeamFilter _teamFilter;
        Vector3 lastPosition;

        void Awake()
        {
            if (!teamFilter) _teamFilter = gameObject.AddComponent<TeamFilter>();
            Collider c = GetComponent<Collider>();
            if (c is SphereCollider s) radius = s.radius;
        }

        void Start()
        {
            lastPosition = transform.position;
            if (ghostPrefab)
            {
                Transform anchor = ghostTransformAnchor ? ghostTransformAnchor : transform;
                GameObject g = Instantiate(ghostPrefab, anchor.position, anchor.rotation);
                ghost = g.GetComponent<ProjectileGhostController>();
                if (!ghost) ghost = g.AddComponent<ProjectileGhostController>();
                ghost.authorityTransform = anchor;
            }
        }

        // Sweeps the path travelled this step: the nearest enemy hurtbox or world surface is the impact.
        void FixedUpdate()
        {
            Vector3 now = transform.position;
            Vector3 d = now - lastPosition;
            float len = d.magnitude;
            Vector3 dir = len > 1e-5f ? d / len : transform.forward;
            float best = float.PositiveInfinity;
            ProjectileImpactInfo hit = default;

            if (Physics.Raycast(lastPosition, dir, out RaycastHit w, len + radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                best = w.distance;
                hit = new ProjectileImpactInfo { collider = w.collider, estimatedPointOfImpact = w.point, estimatedImpactNormal = w.normal };
            }
            TeamIndex team = teamFilter ? teamFilter.teamIndex : TeamIndex.None;
            IReadOnlyList<HurtBox> boxes = HurtBox.readOnlyInstancesList;
            for (int i = 0; i < boxes.Count; i++)
            {
                HurtBox hb = boxes[i];
                if (!hb || !hb.isActiveAndEnabled) continue;
                HealthComponent h = hb.healthComponent;
                if (!h || !h.alive || (owner && h.gameObject == owner)) continue;
                if (team != TeamIndex.None && hb.teamIndex == team) continue;
                // Nearest point of the segment to the hurtbox, then the distance to its collider.
                Vector3 centre = hb.collider ? hb.collider.bounds.center : hb.transform.position;
                float t = Mathf.Clamp(Vector3.Dot(centre - lastPosition, dir), 0f, len);
                Vector3 p = lastPosition + dir * t;
                Vector3 q = BlastAttack.ClosestPoint(hb, p);
                if ((q - p).sqrMagnitude > radius * radius + 1e-4f || t >= best) continue;
                best = t;
                Vector3 n = p - q;
                hit = new ProjectileImpactInfo { collider = hb.collider, hurtBox = hb, estimatedPointOfImpact = q, estimatedImpactNormal = n.sqrMagnitude > 1e-8f ? n.normalized : -dir };
            }
            lastPosition = now;
            if (float.IsPositiveInfinity(best)) return;
            IProjectileImpactBehavior[] behaviours = GetComponents<IProjectileImpactBehavior>();
            if (behaviours.Length == 0) { Destroy(gameObject); return; }
            foreach (IProjectileImpactBehavior b in behaviours) b.OnProjectileImpact(hit);
        }

        void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    // Flies forward at desiredForwardSpeed; goes when its lifetime runs out.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f;
        public float lifetime = 5f;
        public bool updateAfterFiring;
        public bool enableVelocityOverLifetime;
        public float stopwatch;
        Rigidbody rigid;

        void Awake() { rigid = GetComponent<Rigidbody>(); }
        void Start() { SetVelocity(); }

        void SetVelocity()
        {
            if (rigid && !rigid.isKinematic) rigid.velocity = transform.forward * desiredForwardSpeed;
        }

        void FixedUpdate()
        {
            if (updateAfterFiring) SetVelocity();
            if (!rigid || rigid.isKinematic) transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch > lifetime) Destroy(gameObject);
        }
    }

    // Damages the one body it hits, then goes.
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyWhenNotAlive = true;
        public bool destroyOnWorld = true;
        public GameObject impactEffect;
        bool done;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (done) return;
            HurtBox hb = impactInfo.hurtBox ? impactInfo.hurtBox : impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            if (hb && hb.healthComponent)
            {
                var controller = GetComponent<ProjectileController>();
                var dmg = GetComponent<ProjectileDamage>();
                hb.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = controller ? controller.owner : null, inflictor = gameObject,
                    damage = dmg ? dmg.damage : 0f, crit = dmg && dmg.crit,
                    force = dmg ? transform.forward * dmg.force : Vector3.zero, position = impactInfo.estimatedPointOfImpact,
                    procChainMask = controller ? controller.procChainMask : default, procCoefficient = controller ? controller.procCoefficient : 1f,
                    damageType = dmg ? dmg.damageType : default, damageColorIndex = dmg ? dmg.damageColorIndex : default,
                });
            }
            else if (!destroyOnWorld) return;
            done = true;
            if (impactEffect) EffectManager.SimpleEffect(impactEffect, impactInfo.estimatedPointOfImpact, Quaternion.identity, true);
            Destroy(gameObject);
        }
    }

    // Explodes (a BlastAttack) on impact or when its fuse runs out.
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 5f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public Vector3 bonusBlastForce;
        public GameObject impactEffect;
        public GameObject explosionEffect;
        public float lifetime = 10f;
        public float lifetimeAfterImpact;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld = true;
        public float stopwatch;
        bool exploded;

        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch >= lifetime) Explode(transform.position);
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (impactInfo.hurtBox ? destroyOnEnemy : destroyOnWorld) Explode(impactInfo.estimatedPointOfImpact);
        }

        public void Explode(Vector3 at)
        {
            if (exploded) return;
            exploded = true;
            var controller = GetComponent<ProjectileController>();
            var dmg = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject,
                teamIndex = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                position = at, radius = blastRadius, falloffModel = falloffModel,
                baseDamage = (dmg ? dmg.damage : 0f) * blastDamageCoefficient, baseForce = dmg ? dmg.force : 0f,
                bonusForce = bonusBlastForce, crit = dmg && dmg.crit, procCoefficient = blastProcCoefficient,
                damageType = dmg ? dmg.damageType : default, damageColorIndex = dmg ? dmg.damageColorIndex : default,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            GameObject fx = explosionEffect ? explosionEffect : impactEffect;
            if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = at, scale = blastRadius }, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    // The visible copy of a projectile; follows it and goes with it.
    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        void LateUpdate()
        {
            if (!authorityTransform) { Destroy(gameObject); return; }
            transform.position = authorityTransform.position;
            transform.rotation = authorityTransform.rotation;
        }
    }
}
