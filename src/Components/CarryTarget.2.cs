/*
 * Drags a victim that is neither a champion nor a boss along with an attacker's horizontal
 * movement for a while, on the server. Apply adds the component or reuses an existing one and
 * merges the new settings into it. Each fixed step then turns the source's movement since the last
 * step into a velocity and writes it into the victim's motor, or into its rigidbody if there is no
 * motor. The component removes itself when time runs out, when the source or victim is gone, or
 * when the victim dies.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // Carried victim: follows a source's horizontal motion for a while,
    // optionally held in the air or launched upward. Server-only.
    public class CarryTarget : MonoBehaviour
    {
        CharacterBody body;
        CharacterMotor motor;
        Rigidbody rb;
        Transform source;
        Vector3 lastSourcePos;
        float timer;
        bool holdAir;
        float pendingLaunch;

        public static void Apply(CharacterBody victim, CharacterBody attacker,
                                 float duration, bool holdAir, float launchSpeed)
        {
            if (!NetworkServer.active || !victim || !attacker) return;
            if (victim.isChampion || victim.isBoss) return;
            CarryTarget ct = victim.GetComponent<CarryTarget>();
            if (!ct)
            {
                ct = victim.gameObject.AddComponent<CarryTarget>();
            }
            ct.body = victim;
            ct.motor = victim.characterMotor;
            ct.rb = victim.rigidbody;
            // lastSourcePos is reset only for a new source, so a change of attacker is not read as
            // one step of motion across the gap between them.
            if (ct.source != attacker.transform)
            {
                ct.source = attacker.transform;
                ct.lastSourcePos = attacker.transform.position;
            }
            // Repeated hits extend the carry but never shorten it. holdAir stays on once set, and
            // a positive launch speed replaces any launch still pending.
            ct.timer = Mathf.Max(ct.timer, duration);
            ct.holdAir |= holdAir;
            if (launchSpeed > 0f) ct.pendingLaunch = launchSpeed;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!NetworkServer.active || !source || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                Destroy(this);
                return;
            }

            // Carry the victim with the source's frame-to-frame horizontal motion.
            Vector3 moved = source.position - lastSourcePos;
            lastSourcePos = source.position;
            // Example: a source that moves 0.5 units in a 0.02 s step gives 25 units per second.
            // The Max guards against a zero step.
            Vector3 targetVel = moved / Mathf.Max(dt, 0.0001f);
            targetVel.y = 0f;
            // Below 1 unit per second, the victim keeps its own horizontal velocity.
            bool keepUp = targetVel.sqrMagnitude > 1f;
            Vector3 inject = targetVel * StaticValues.carryLead;

            if (motor)
            {
                Vector3 v = motor.velocity;
                if (keepUp)
                {
                    v.x = inject.x;
                    v.z = inject.z;
                }
                if (pendingLaunch > 0f)
                {
                    v.y = pendingLaunch;
                    // Ungrounding lets the upward velocity take effect instead of the motor
                    // holding the victim on the ground. The launch is used only once.
                    if (motor.Motor) motor.Motor.ForceUnground();
                    pendingLaunch = 0f;
                }
                else if (holdAir && v.y < 0f)
                    v.y = 0f;
                motor.velocity = v;
            }
            else if (rb)
            {
                Vector3 v = rb.velocity;
                if (keepUp)
                {
                    v.x = inject.x;
                    v.z = inject.z;
                }
                if (pendingLaunch > 0f)
                {
                    v.y = pendingLaunch;
                    pendingLaunch = 0f;
                }
                else if (holdAir && v.y < 0f)
                    v.y = 0f;
                rb.velocity = v;
            }

            timer -= dt;
            if (timer <= 0f) Destroy(this);
        }
    }
}
