using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Per-body movement sounds: land thuds after falls, jump sounds on request, and
    /// rate-scaled footsteps while grounded.
    /// </summary>
    public class MoveSfx
    {
        private bool wasGrounded = true;
        private float fallSpeed;
        private float stepTimer;

        /// <summary>Plays the jump sound at the body.</summary>
        public void Jumped(CharacterBody body) => Sfx.Play("jump", body, 0.9f, 0.06f);

        public void Tick(CharacterBody body, CharacterMotor motor, float dt)
        {
            if (!body || !motor) return;
            bool grounded = motor.isGrounded;
            if (!grounded)
                fallSpeed = Mathf.Max(fallSpeed, -motor.velocity.y);
            if (grounded && !wasGrounded)
            {
                // Falls slower than 6 make no sound; the volume ranges from 0.5 to 1.0, e.g. a
                // fall speed of 25 or more gives 1.0.
                if (fallSpeed > 6f)
                    Sfx.Play("land", body, Mathf.Clamp01(fallSpeed / 25f) * 0.5f + 0.5f, 0.05f, 0.2f);
                fallSpeed = 0f;
            }
            // Resets the peak on every grounded frame, so only the speed of the current airborne
            // spell counts.
            if (grounded) fallSpeed = 0f;
            wasGrounded = grounded;

            // Horizontal speed only, so falling or jumping does not speed up footsteps.
            float speed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
            if (grounded && speed > 3f)
            {
                stepTimer -= dt;
                if (stepTimer <= 0f)
                {
                    Sfx.Play("footstep", body.footPosition, 0.3f, 0.08f);
                    // The interval is 3.2/speed, held between 0.18 and 0.5 s; e.g. speed 8 gives
                    // 0.4 s between steps.
                    stepTimer = Mathf.Clamp(3.2f / speed, 0.18f, 0.5f); // faster body, faster steps
                }
            }
            else stepTimer = 0f;
        }
    }
}
