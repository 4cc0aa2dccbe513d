// Stand-in for the game's main character state (EntityStates.GenericCharacterMain): each fixed step it gathers the
// input bank, steers the motor and direction by moveVector, jumps, sprints and fires the skills whose buttons are held.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class BaseCharacterMain : BaseState { }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public Vector3 moveVector;
        public Vector3 aimDirection;
        public bool jumpInputReceived;
        public bool sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            InputBankTest input = inputBank;
            if (!input) return;
            moveVector = input.moveVector;
            aimDirection = input.aimDirection;
            jumpInputReceived = input.jump.justPressed;
            sprintInputReceived |= input.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
            if (jumpInputReceived) TryPerformJump(1f, 1f);
            jumpInputReceived = false;
        }

        // Jumps when the motor has a jump left: horizontal speed along the move direction, vertical from jump power.
        public virtual bool TryPerformJump(float horizontalBonus, float verticalBonus)
        {
            CharacterMotor motor = characterMotor;
            CharacterBody body = characterBody;
            if (!motor || !body || motor.jumpCount >= body.maxJumpCount) return false;
            Vector3 dir = motor.moveDirection;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1f) dir = dir.normalized;
            Vector3 v = dir * (body.moveSpeed * horizontalBonus);
            v.y = body.jumpPower * verticalBonus;
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            motor.velocity = v;
            motor.jumpCount++;
            return true;
        }

        public virtual void PerformInputs()
        {
            CharacterBody body = characterBody;
            if (body)
            {
                if (sprintInputReceived) body.isSprinting = true;
                if (moveVector.sqrMagnitude < 0.01f) body.isSprinting = false;
                sprintInputReceived = false;
            }
            SkillLocator skills = skillLocator;
            InputBankTest input = inputBank;
            if (!skills || !input) return;
            HandleSkill(skills.primary, input.skill1);
            HandleSkill(skills.secondary, input.skill2);
            HandleSkill(skills.utility, input.skill3);
            HandleSkill(skills.special, input.skill4);
        }

        private static void HandleSkill(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !slot.skillDef) return;
            if (slot.skillDef.mustKeyPress ? button.justPressed : button.down) slot.ExecuteIfReady();
        }
    }
}
