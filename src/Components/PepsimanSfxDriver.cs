using PepsimanMod.Modules;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Pepsiman's sound cues, derived from state the body already carries: death from his
    // health, victory from the charged teleporter, and jump, landing and footsteps from his
    // movement as seen on clients without authority over him.
    public class PepsimanSfxDriver : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// Starts true, so a body already dead on its first Update still plays the death cue.
        /// </summary>
        private bool wasAlive = true;
        private bool wasGrounded = true;
        private bool victoryPlayed;
        private Vector3 lastPos;
        private float fallSpeed;
        private float stepTimer;
        private bool haveLast;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Update()
        {
            if (!body)
            {
                return;
            }
            float dt = Time.deltaTime;

            // Death vocal: alive falls on every client via networked health.
            bool alive = !body.healthComponent || body.healthComponent.alive;
            if (wasAlive && !alive)
            {
                Sfx.Play("death", body, 1f, 0.06f, 0f);
            }
            wasAlive = alive;

            // Victory vocal, once, for the player who controls this body, when the
            // teleporter is charged.
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (body.hasEffectiveAuthority && body.isPlayerControlled
                && teleporter && teleporter.isCharged && !victoryPlayed)
            {
                // Never reset here, so it plays at most once per component.
                victoryPlayed = true;
                Sfx.Play("voice_victory", body, 1f, 0f, 0f);
            }

            // Movement tracking runs only where this client has no authority over the body.
            if (body.hasEffectiveAuthority || dt <= 0f)
            {
                // Clearing haveLast makes the first tracked frame afterwards only record the
                // position, rather than turn a long gap into speed.
                haveLast = false;
                return;
            }

            Vector3 pos = transform.position;
            if (!haveLast)
            {
                lastPos = pos;
                haveLast = true;
                return;
            }
            // Speed comes from the change in position: 0.1 m over 16 ms reads as 6.25 m/s.
            Vector3 velocity = (pos - lastPos) / dt;
            lastPos = pos;

            // The ray starts 0.2 above the feet and reaches 0.4 below them.
            bool grounded = Physics.Raycast(body.footPosition + Vector3.up * 0.2f, Vector3.down, 0.6f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (!grounded)
            {
                // Track the fastest fall while in the air.
                fallSpeed = Mathf.Max(fallSpeed, -velocity.y);
            }

            // Jump only, not drop-from-ledge: leaving the ground with a solid upward kick
            // at that moment is the whole test.
            if (wasGrounded && !grounded && velocity.y > 2f)
            {
                Sfx.Play("jump", body, 0.9f, 0.06f, 0f);
            }

            // Land cue on the grounded false->true transition, louder the faster he fell.
            if (grounded && !wasGrounded)
            {
                if (fallSpeed > 6f)
                {
                    // A 6 m/s fall plays at 0.62, 12.5 m/s at 0.75, and 25 m/s or faster at 1.
                    float loudness = Mathf.Clamp01(fallSpeed / 25f) * 0.5f + 0.5f;
                    Sfx.Play("land", body, loudness, 0.05f, 0.2f);
                }
                fallSpeed = 0f;
            }
            if (grounded)
            {
                fallSpeed = 0f;
            }
            wasGrounded = grounded;

            // Footsteps while moving on the ground, faster the faster he goes.
            Vector2 horizontal = new Vector2(velocity.x, velocity.z);
            if (grounded && horizontal.magnitude > 3f)
            {
                stepTimer -= dt;
                if (stepTimer <= 0f)
                {
                    Sfx.Play("footstep", body.footPosition, 0.3f, 0.08f, 0f);
                    // At 8 m/s a step plays every 0.4 s. Below 6.4 m/s the interval stays at 0.5
                    // s, and above about 17.8 m/s at 0.18 s.
                    stepTimer = Mathf.Clamp(3.2f / horizontal.magnitude, 0.18f, 0.5f);
                }
            }
            else
            {
                // Zero, so the first step plays the moment he starts moving again.
                stepTimer = 0f;
            }
        }
    }
}
