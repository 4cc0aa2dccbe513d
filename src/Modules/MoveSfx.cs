/*
 * Plays movement sounds for a body from per-frame state: Tick, called each frame with the frame
 * time, tracks the grounded state and the peak fall speed to voice landings, and spaces footsteps
 * by horizontal speed, while Jumped is called on its own when a jump starts.
 */
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Jump and landing sounds, plus footsteps while actually running, for the Pepsiman body.
    /// </summary>
    public class MoveSfx
    {
        private bool wasGrounded = true;
        private float fallSpeed;
        private float stepTimer;

        public void Jumped(CharacterBody body)
        {
            Sfx.Play("jump", body, 0.9f, 0.06f);
        }

        public void Tick(CharacterBody body, CharacterMotor motor, float dt)
        {
            if (!body || !motor)
            {
                return;
            }
            var grounded = motor.isGrounded;
            if (!grounded)
            {
                fallSpeed = Mathf.Max(fallSpeed, -motor.velocity.y);
            }
            if (grounded && !wasGrounded)
            {
                // Landing sound, louder the harder the fall.
                if (fallSpeed > 6f)
                {
                    // Volume rises from 0.5 to 1 as fall speed reaches 25, so a fall speed of 12.5
                    // gives 0.75.
                    Sfx.Play("land", body, Mathf.Clamp01(fallSpeed / 25f) * 0.5f + 0.5f, 0.05f, 0.2f);
                }
                fallSpeed = 0f;
            }
            if (grounded)
            {
                fallSpeed = 0f;
            }
            wasGrounded = grounded;

            // Running footsteps: a quiet tick while actually moving along the ground.
            var horizontal = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
            if (grounded && horizontal > 3f)
            {
                stepTimer -= dt;
                if (stepTimer <= 0f)
                {
                    Sfx.Play("footstep", body.footPosition, 0.3f, 0.08f);
                    // The interval is 3.2 over speed, clamped, so a speed of 8 gives 0.4 s.
                    stepTimer = Mathf.Clamp(3.2f / horizontal, 0.18f, 0.5f);
                }
            }
            else
            {
                // Zeroed so the first step plays at once when running resumes.
                stepTimer = 0f;
            }
        }
    }
}
