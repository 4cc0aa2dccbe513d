using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // A can Pepsiman drops. Only the thrower can collect it, for 6% of his full health.
    // When it goes, a Pepsiman this client controls within 3 m hears it open.
    public class PepsiPickup : MonoBehaviour
    {
        /// <summary>
        /// Set by whatever spawns the can. While it is null, nobody can collect it.
        /// </summary>
        public CharacterBody owner;
        public bool barrier;

        /// <summary>
        /// Vending Apocalypse: a can that expires uncollected explodes on the server for this
        /// damage. Zero, the prefab value, means an ordinary can that just vanishes.
        /// </summary>
        public float explodeDamage;
        public GameObject explodeAttacker;
        public TeamIndex explodeTeam;

        /// <summary>
        /// Cleared on collection, before the destroy.
        /// </summary>
        private bool alive = true;

        private void OnDestroy()
        {
            // Edit-mode teardown is destruction too; nothing to play then.
            if (!Application.isPlaying)
            {
                return;
            }
            // Still alive here means nobody collected it: it expired.
            if (alive && explodeDamage > 0f && NetworkServer.active)
            {
                new BlastAttack
                {
                    attacker = explodeAttacker,
                    inflictor = gameObject,
                    teamIndex = explodeTeam,
                    position = transform.position,
                    radius = ScepterValues.canExplosionRadius,
                    falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = explodeDamage,
                    procCoefficient = 1f,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
            // Any destruction during play runs this, collected or not. On a client it runs when
            // the server's destroy arrives, so each client checks its own Pepsiman.
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody body = m.GetBody();
                if (!body || !body.hasEffectiveAuthority || !Sfx.IsPepsiman(body))
                {
                    continue;
                }
                // 9 is 3 m squared, which avoids the square root. The break keeps it to one sound
                // even with several Pepsimen in range.
                if ((body.corePosition - transform.position).sqrMagnitude < 9f)
                {
                    Sfx.Play("can_open", transform.position, 1f, 0.06f, 0f);
                    break;
                }
            }
        }

        private void OnTriggerStay(Collider other)
        {
            // Healing and NetworkServer.Destroy both belong to the server, so clients ignore
            // contact.
            if (!NetworkServer.active || !alive || !owner)
            {
                return;
            }

            // Only a collider on the same object as the CharacterBody matches. Any other collider
            // gives null or another body and is ignored.
            CharacterBody body = other.GetComponent<CharacterBody>();
            if (body != owner)
            {
                return;
            }
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            alive = false; // OnTriggerStay ticks more than once before Destroy lands
            body.healthComponent.HealFraction(StaticValues.canHealFraction, default(ProcChainMask));
            AltEvents.RaiseCanCollected(body);
            // The amount is reported from the same 6% fraction, not read back from the health
            // component.
            AltEvents.RaiseCanHealed(body, body.healthComponent.fullHealth * StaticValues.canHealFraction);
            // Removes the can on every client as well as on the server.
            NetworkServer.Destroy(gameObject);
        }
    }

    // Float in place and spin, the way an item pickup does.
    public class PepsiSpin : MonoBehaviour
    {
        public float degreesPerSecond = 90f;
        public float bobHeight = 0.15f;
        private Vector3 basePos;

        private void Start()
        {
            // Captured once. The bob overwrites the position every Update, so later moves of this
            // object do not stick.
            basePos = transform.position;
        }

        private void Update()
        {
            transform.Rotate(0f, degreesPerSecond * Time.deltaTime, 0f);
            // Driven by the shared Time.time, so all cans bob in step: ±0.15 m with a period of π
            // ≈ 3.1 s.
            transform.position = basePos + Vector3.up * (Mathf.Sin(Time.time * 2f) * bobHeight);
        }
    }
}
