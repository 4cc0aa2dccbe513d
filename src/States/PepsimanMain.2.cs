/*
 * Main movement state for Pepsiman. While auto-run is on and no picker is nearby, GatherInputs
 * replaces the move vector with a forced forward run, and FixedUpdate turns sprinting on whenever
 * the move vector is strong enough. On the authority it also plays movement sounds, can freeze
 * horizontal movement during the mod's own attack states, and stops falling while the airHold buff
 * is active. Jumps gain a small horizontal bonus and raise an event.
 */
using EntityStates;
using UnityEngine;
using PepsimanMod.Components;

namespace PepsimanMod.States
{
    // always-sprint + forced forward body: press W or not, the body points where the camera points
    public class PepsimanMain : GenericCharacterMain
    {
        readonly PepsimanMod.Modules.MoveSfx moveSfx = new PepsimanMod.Modules.MoveSfx();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) moveSfx.Tick(characterBody, characterMotor, Time.fixedDeltaTime);
            // Vertical speed is kept, so falls and jumps continue while frozen.
            if (isAuthority && characterMotor && PepsimanPlugin.FreezeOnAttack && Attacking())
            {
                // stop on the spot during attacks; lunge velocities (rootMotion) still carry you forward
                characterMotor.moveDirection = Vector3.zero;
                Vector3 v = characterMotor.velocity;
                v.x = 0f; v.z = 0f;
                characterMotor.velocity = v;
            }
            if (isAuthority && characterBody && inputBank)
            {
                // With auto-run, the vector from GatherInputs decides sprinting; otherwise raw
                // input does, so a stick tilted to 0.5 or less walks.
                Vector3 m = PepsimanPlugin.AutoRun ? moveVector : inputBank.moveVector;
                bool running = m.magnitude > 0.5f;
                characterBody.isSprinting = running;
                // Diagnostic log at most once every 3 s while running.
                if (running && Time.time - lastDiag > 3f)
                {
                    lastDiag = Time.time;
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] sprint diag: isSprinting=" + characterBody.isSprinting + " moveSpeed=" + characterBody.moveSpeed.ToString("F2") + " flags=" + characterBody.bodyFlags);
                }
            }

            // level out at the apex: no floating forever, but no slam either
            if (isAuthority && characterMotor && characterBody.HasBuff(PepsimanMod.Modules.Buffs.airHold) && !characterMotor.isGrounded)
            {
                Vector3 v = characterMotor.velocity;
                // Only downward speed is cleared; rising continues up to the apex.
                if (v.y < 0f) { v.y = 0f; characterMotor.velocity = v; }
            }
        }

        float lastDiag;

        public override void GatherInputs()
        {
            base.GatherInputs();
            // Sprint input is always reported, so sprinting never waits on the sprint key.
            sprintInputReceived = true;
            if (PepsimanPlugin.AutoRun && !Movement.PickerNearby(characterBody.corePosition))
                moveVector = Movement.Forced(aimDirection, moveVector);
        }

        // our own attack states, not anything a mod swizzle brought along
        bool Attacking()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // Looks up the Weapon state machine on each call and matches only these three state
            // types.
            return machine && (machine.state is Punch || machine.state is Uppercut || machine.state is PepsiMachine);
        }

        public override bool TryPerformJump(float horizontalBonus, float verticalBonus)
        {
            // Every jump adds 0.25 to the horizontal bonus; the sound and event fire only when the
            // jump actually happened.
            bool ok = base.TryPerformJump(horizontalBonus + 0.25f, verticalBonus);
            if (ok)
            {
                moveSfx.Jumped(characterBody);
                AltEvents.RaiseJumped(characterBody);
            }
            return ok;
        }
    }
}
