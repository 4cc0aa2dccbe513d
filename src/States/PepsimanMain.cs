using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;

namespace PepsimanMod.States
{
    /// <summary>
    /// Main state: forced sprint, auto-run, standing still while attacking and the air hold
    /// of aerial attacks.
    /// </summary>
    public class PepsimanMain : GenericCharacterMain
    {
        private readonly MoveSfx moveSfx = new MoveSfx();
        private EntityStateMachine weaponMachine;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) moveSfx.Tick(characterBody, characterMotor, Time.fixedDeltaTime);

            // Stand still while throwing machines or punching
            if (isAuthority && characterMotor && PepsimanPlugin.FreezeOnAttack && Attacking())
            {
                // Only horizontal motion is zeroed. Vertical velocity is kept, so gravity and
                // jumps still apply.
                characterMotor.moveDirection = Vector3.zero;
                Vector3 v = characterMotor.velocity;
                v.x = 0f;
                v.z = 0f;
                characterMotor.velocity = v;
            }

            if (isAuthority && characterBody && inputBank)
            {
                // With AutoRun on, GatherInputs has already replaced moveVector with the forced
                // run, so the 0.5 threshold tests that value.
                bool active = (PepsimanPlugin.AutoRun ? moveVector : inputBank.moveVector).magnitude > 0.5f;
                // Set every tick, because GatherInputs always reports sprint input.
                characterBody.isSprinting = active;   // sprint only while actually moving
            }

            // Air hold: while the buff is up and Pepsiman is airborne, stop any fall.
            if (isAuthority && characterMotor && characterBody.HasBuff(Buffs.airHold) && !characterMotor.isGrounded)
            {
                Vector3 v = characterMotor.velocity;
                // Only falling is stopped. Upward velocity from jumps or launches is left as is.
                if (v.y < 0f)
                {
                    v.y = 0f;
                    characterMotor.velocity = v;
                }
            }
        }

        public override void GatherInputs()
        {
            base.GatherInputs();
            sprintInputReceived = true;
            // Auto-run, paused near item pickers so you can stop and choose an item.
            if (PepsimanPlugin.AutoRun && !Movement.PickerNearby(characterBody.corePosition))
            {
                // Checked on every input gather, so the forced run resumes as soon as no picker is
                // near.
                moveVector = Movement.Forced(aimDirection, moveVector);
            }
        }

        /// <summary>True while a melee swing or the machine throw is playing.</summary>
        private bool Attacking()
        {
            // The "Weapon" machine is looked up once and cached for later ticks.
            EntityStateMachine machine = weaponMachine ? weaponMachine : (weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon"));
            return machine && (machine.state is Punch || machine.state is Uppercut || machine.state is PepsiMachine);
        }

        public override bool TryPerformJump(float horizontalBonus, float verticalBonus)
        {
            // a little extra horizontal carry on every jump
            bool jumped = base.TryPerformJump(horizontalBonus + 0.25f, verticalBonus);
            if (jumped)
            {
                moveSfx.Jumped(characterBody);
                AltEvents.RaiseJumped(characterBody);
            }
            return jumped;
        }
    }
}
