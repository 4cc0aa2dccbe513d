/*
 * A server-side grab that rewrites a struck body's velocity each physics step. It makes the body
 * follow the attacker's horizontal motion, can stop it from falling, and applies one-shot launches
 * or downward slams. Apply is the entry point: it adds or reuses the component, enforces a global
 * cap through the static ActiveCount, and merges each new request into any carry already running.
 * FixedUpdate uses up a pending launch or pull-down once, tracks the attacker and counts down the
 * timer. Deactivate and OnDestroy decrement ActiveCount only while active, which keeps the counter
 * balanced.
 */
using RoR2;
using PepsimanMod.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    /// <summary>Airborne grab: holds a hit target in the air without locking its movement input.</summary>
    public class CarryTarget : MonoBehaviour
    {
        /// <summary>
        /// The number of carries in progress across all instances, compared with
        /// PepsimanPlugin.MaxCarried.
        /// </summary>
        public static int ActiveCount;
        public static bool Apply(CharacterBody victim, CharacterBody attacker, float duration,
            bool holdAir, float launchSpeed, float pullDown = 0f)
        {
            if (!NetworkServer.active || !victim || !attacker) return false;
            // Champions and bosses are never grabbed.
            if (victim.isChampion || victim.isBoss) return false;
            if (!victim.TryGetComponent(out CarryTarget ct))
            {
                ct = victim.gameObject.AddComponent<CarryTarget>();
            }
            if (!ct.active)
            {
                // At the cap, a new or idle component is disabled and the request is refused. A
                // carry that is already active is not blocked by the cap.
                if (ActiveCount >= PepsimanPlugin.MaxCarried)
                {
                    ct.enabled = false;
                    return false;
                }
                ct.Activate(victim, attacker);
            }
            else if (ct.source != attacker.transform)
            {
                // lastSourcePos is reset when the attacker changes, so the first velocity estimate
                // does not count the jump between the two attackers' positions.
                ct.source = attacker.transform;
                ct.lastSourcePos = attacker.transform.position;
            }
            // The timer is extended to the longer of the time left and the new duration, never
            // shortened. holdAir stays on for the rest of the carry once any request sets it.
            ct.timer = Mathf.Max(ct.timer, duration);
            ct.holdAir |= holdAir;
            // A later request overwrites the pending launch or pull-down rather than adding to it.
            if (launchSpeed > 0f) ct.pendingLaunch = launchSpeed * LaunchScale(ct);
            if (pullDown > 0f) ct.pendingDown = pullDown;
            return true;
        }

        private static float LaunchScale(CarryTarget c)
        {
            // Mass comes from the CharacterMotor, else the Rigidbody, else 100.
            float mass = c.motor ? c.motor.mass : c.rb ? c.rb.mass : 100f;
            // Launch multiplier is the fourth root of 100/mass, clamped. Mass 100 gives 1; mass
            // 1000 gives about 0.56, clamped to 0.7; mass 25 gives about 1.41, clamped to 1.15.
            return Mathf.Clamp(Mathf.Pow(100f / Mathf.Max(mass, 1f), 0.25f), 0.7f, 1.15f);
        }

        private CharacterBody body;
        private HealthComponent health;
        private CharacterMotor motor;
        private Rigidbody rb;
        private RoR2.RigidbodyMotor rbMotor;
        private Transform source;
        private Vector3 lastSourcePos;
        private float timer;
        private bool holdAir;
        private bool active;
        private float pendingLaunch;
        private float pendingDown;

        /// <summary>
        /// The component is reused across grabs, so every per-carry field is reset here.
        /// </summary>
        private void Activate(CharacterBody victim, CharacterBody attacker)
        {
            body = victim;
            health = victim.healthComponent;
            motor = victim.characterMotor;
            rb = victim.rigidbody;
            source = attacker.transform;
            lastSourcePos = source.position;
            timer = 0f;
            holdAir = false;
            pendingLaunch = pendingDown = 0f;
            if (!motor && rb)
            {
                // Non-body toys get their Rigidbody driven by RoR2.RigidbodyMotor (a NetworkBehaviour)
                // every FixedUpdate — velocity we set gets overwritten. Pause it while grabbed.
                if (!rbMotor) rbMotor = victim.GetComponent<RoR2.RigidbodyMotor>();
                if (rbMotor) rbMotor.enabled = false;
            }
            active = true;
            ActiveCount++;
            if (Melee.Debug)
            {
                PepsimanPlugin.Log.LogInfo($"[Carry] {victim.name} via {(motor ? "CharacterMotor" : rb ? "Rigidbody" + (rbMotor ? " (RigidbodyMotor paused)" : "") : "nothing")}, active {ActiveCount}/{PepsimanPlugin.MaxCarried}");
            }
            // Enabling the component lets FixedUpdate run; Deactivate turns it off again.
            enabled = true;
        }

        private void Deactivate()
        {
            if (active)
            {
                active = false;
                ActiveCount--;
            }
            // Re-enables the RigidbodyMotor that Activate paused, so the body drives itself again.
            if (rbMotor) rbMotor.enabled = true;
            enabled = false;
        }

        private void OnDestroy()
        {
            if (active)
            {
                active = false;
                ActiveCount--;
            }
            if (rbMotor) rbMotor.enabled = true;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // The carry ends when this is not the server, the attacker is gone, or the victim is
            // missing or dead.
            if (!NetworkServer.active || !source || !body || !health || !health.alive)
            {
                Deactivate();
                return;
            }
            // The attacker's velocity is estimated from its position change; for example 0.2 units
            // in a 0.02 s step gives 10 units/s. The Max guard avoids dividing by zero.
            var sourceVelocity = (source.position - lastSourcePos) / Mathf.Max(dt, 0.0001f);
            lastSourcePos = source.position;
            sourceVelocity.y = 0f;
            // The speed threshold is 1 unit/s. Below it the victim's horizontal velocity is left
            // alone; above it the velocity is replaced with the attacker's velocity times
            // carryLead.
            bool moving = sourceVelocity.sqrMagnitude > 1f;
            var drift = sourceVelocity * StaticValues.carryLead;
            if (motor)
            {
                var v = motor.velocity;
                if (moving) { v.x = drift.x; v.z = drift.z; }
                // A launch takes priority over a pull-down, which takes priority over holding.
                // Each pending value is used once and then cleared. holdAir only cancels falling
                // and leaves rising speed alone.
                if (pendingLaunch > 0f)
                {
                    v.y = pendingLaunch;
                    // ForceUnground detaches the motor from the ground so the upward velocity is
                    // not cancelled by ground snapping.
                    if (motor.Motor) motor.Motor.ForceUnground(0.1f);
                    pendingLaunch = 0f;
                }
                else if (pendingDown > 0f)
                {
                    v.y = -pendingDown;
                    pendingDown = 0f;
                }
                else if (holdAir && v.y < 0f) v.y = 0f;
                motor.velocity = v;
            }
            else if (rb)
            {
                var v = rb.velocity;
                if (moving) { v.x = drift.x; v.z = drift.z; }
                // The Rigidbody path follows the same priority as the motor path but does not need
                // ungrounding.
                if (pendingLaunch > 0f) { v.y = pendingLaunch; pendingLaunch = 0f; }
                else if (pendingDown > 0f) { v.y = -pendingDown; pendingDown = 0f; }
                else if (holdAir) v.y = Mathf.Max(v.y, 0f);
                rb.velocity = v;
            }

            timer -= dt;
            if (timer <= 0f)
            {
                if (Melee.Debug) PepsimanPlugin.Log.LogInfo($"[Carry] {body.name} released at y {body.corePosition.y:F1} vy {(motor ? motor.velocity.y : rb ? rb.velocity.y : 0f):F1}");
                // On release, only plain Rigidbody victims have their velocity cut to a quarter.
                if (!motor && rb) rb.velocity *= 0.25f;
                Deactivate();
            }
        }
    }
}
