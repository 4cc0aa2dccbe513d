// Stand-in for the game's HealthComponent: health, shield and barrier of a body; TakeDamage through the
// On.RoR2.HealthComponent.TakeDamage hook chain (godMode, invincibility, armor, barrier first, death, events);
// heals, regen and barrier decay.
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public bool dontShowHealthbar;
        public float globalDeathEventChanceCoefficient = 1f;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f;
        public bool died { get; private set; }
        public GameObject lastHitAttacker { get; private set; }
        public float lastHitTime { get; private set; }
        float deathTimer;
        float regenAccumulator;

        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float fullBarrier => fullCombinedHealth;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => combinedHealth / Mathf.Max(1f, fullCombinedHealth);
        public bool isHealthLow => health / Mathf.Max(1f, fullHealth) <= 0.25f;

        // The game's network-synced setters.
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        void Awake() { body = GetComponent<CharacterBody>(); }
        void Start()
        {
            if (health <= 0f && !died) health = fullHealth;
            if (shield <= 0f) shield = fullShield;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (died)
            {
                // The corpse goes 4 s after death, as the game's default death state ends.
                deathTimer += dt;
                if (deathTimer >= 4f && body && !body.isPlayerControlled) Destroy(gameObject);
                return;
            }
            if (!alive) return;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * dt);
            if (body && body.regen != 0f)
            {
                regenAccumulator += body.regen * dt;
                if (regenAccumulator > 0f && health < fullHealth) { Heal(regenAccumulator, default, false); regenAccumulator = 0f; }
                else if (regenAccumulator < 0f) { health = Mathf.Max(1f, health + regenAccumulator); regenAccumulator = 0f; }
            }
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            On.RoR2.HealthComponent.InvokeTakeDamage(this, damageInfo, (self, info) => self.TakeDamageProcess(info));
        }

        // The game's damage step, after the hooks.
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || godMode) return;
            if (body && RoR2Content.Buffs.HiddenInvincibility && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                damageInfo.rejected = true;
                return;
            }
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);
            float before = combinedHealth;
            float remaining = damage;
            float fromBarrier = Mathf.Min(barrier, remaining); barrier -= fromBarrier; remaining -= fromBarrier;
            float fromShield = Mathf.Min(shield, remaining); shield -= fromShield; remaining -= fromShield;
            // Damage goes straight to health once barrier and shield are used up. There is no
            // block chance and no one-shot protection, which the game applies to player bodies
            // before health is reduced.
            health -= remaining;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(health, 1f);
            if (health < 0f) health = 0f;
            float dealt = before - combinedHealth;

            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.time;
            ApplyForce(damageInfo);

            DamageReport report = new DamageReport(damageInfo, this, dealt, before);
            if (body) body.OnTakeDamageServer(report);
            if (attackerBody) attackerBody.outOfCombatStopwatch = 0f;
            GlobalEventManager.ServerDamageDealt(report);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage
            {
                victim = gameObject, attacker = damageInfo.attacker, damage = dealt, crit = damageInfo.crit,
                position = damageInfo.position, damageType = damageInfo.damageType,
                damageColorIndex = damageInfo.damageColorIndex, hitLowHealth = isHealthLow,
            });
            if (!alive && !died) Die(report);
        }

        void ApplyForce(DamageInfo info)
        {
            if (info.force == Vector3.zero) return;
            CharacterMotor motor = body ? body.characterMotor : null;
            if (motor) { motor.ApplyForce(info.force, false, false); return; }
            Rigidbody rb = body ? body.rigidbody : GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic) rb.velocity += info.force / Mathf.Max(1f, rb.mass);
        }

        void Die(DamageReport report)
        {
            died = true;
            health = 0f; shield = 0f; barrier = 0f;
            GlobalEventManager.ServerCharacterDeath(report);
            CharacterMaster master = body ? body.master : null;
            if (master) master.OnBodyDeath(body);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            DamageInfo info = new DamageInfo
            {
                damage = combinedHealth, position = transform.position, damageType = damageType,
                attacker = killerOverride, inflictor = inflictorOverride, procCoefficient = 0f,
            };
            float before = combinedHealth;
            health = 0f; shield = 0f; barrier = 0f;
            DamageReport report = new DamageReport(info, this, before, before);
            GlobalEventManager.ServerDamageDealt(report);
            Die(report);
        }

        // Returns the health actually restored.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            // procChainMask and nonRegen are ignored, and no healing modifiers are applied. The
            // game's Heal uses these, for example to scale healing by items, so heals here restore
            // exactly the amount given, capped at fullHealth.
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Clamp(barrier + value, 0f, fullBarrier);
        }
        public void AddBarrierAuthority(float value) => AddBarrier(value);

        public void ResetHealth() { died = false; health = fullHealth; shield = fullShield; barrier = 0f; }
    }
}
