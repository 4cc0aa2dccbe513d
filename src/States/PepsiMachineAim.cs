/*
 * An aiming phase, run only on the authority, for placing the vending machine. It borrows the
 * supply-drop blueprint and crosshair override, and draws a pulsing ring the size of the machine's
 * radius at the placement point. Update refreshes the placement every frame. FixedUpdate reads the
 * buttons and either confirms into the machine state with that point or returns to the main state.
 * OnExit tears down whatever was created.
 */
using EntityStates;
using EntityStates.Captain.Weapon;
using PepsimanMod.Modules;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace PepsimanMod.States
{
    public class PepsiMachineAim : BaseSkillState
    {
        /// <summary>
        /// Static one-shot presses that any code can set. FixedUpdate clears both after reading
        /// them, and they are shared by every instance.
        /// </summary>
        internal static bool testConfirm;
        internal static bool testCancel;

        private SetupSupplyDrop.PlacementInfo placement;
        private GameObject blueprintObject;
        private BlueprintController blueprint;
        private CrosshairUtils.OverrideRequest crosshair;
        private bool hasCrosshair;
        private LineRenderer ring;
        private Material ringMaterial;

        private bool specialReleased;
        private bool primaryWasDown;
        private bool secondaryWasDown;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;

            // Buttons already held on entry are recorded, so a primary held from before must be
            // released and pressed again to confirm.
            primaryWasDown = inputBank && inputBank.skill1.down;
            secondaryWasDown = inputBank && inputBank.skill2.down;

            // The blueprint and crosshair are created only if those prefabs exist. hasCrosshair
            // marks that the override must be disposed on exit.
            if (SetupSupplyDrop.blueprintPrefab)
            {
                blueprintObject = Object.Instantiate(SetupSupplyDrop.blueprintPrefab);
                blueprint = blueprintObject.GetComponent<BlueprintController>();
            }
            if (SetupSupplyDrop.crosshairOverridePrefab)
            {
                crosshair = CrosshairUtils.RequestOverrideForBody(characterBody, SetupSupplyDrop.crosshairOverridePrefab, CrosshairUtils.OverridePriority.Skill);
                hasCrosshair = true;
            }

            GameObject ringObject = new GameObject("PepsiAimRing");
            ring = ringObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            // 48 looped points place a vertex every 7.5° around the circle.
            ring.positionCount = 48;
            ring.widthMultiplier = 0.25f;
            ringMaterial = Art.LineMaterial(StaticValues.pepsiBlue);
            ring.sharedMaterial = ringMaterial;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            StartAimMode(10f);
        }

        public override void Update()
        {
            base.Update();
            if (!isAuthority) return;

            // Recomputed every frame, and FixedUpdate confirms with the latest result.
            placement = SetupSupplyDrop.GetPlacementInfo(GetAimRay(), gameObject);
            if (blueprint) blueprint.PushState(placement.position, placement.rotation, placement.ok);

            if (ring)
            {
                ring.enabled = placement.ok;
                if (placement.ok)
                {
                    // The colour swings between red and white as a sine at 10 rad/s, one cycle
                    // about every 0.63 s.
                    Art.SetLineColor(ringMaterial, Color.Lerp(StaticValues.pepsiRed, Color.white,
                        0.5f + 0.5f * Mathf.Sin(Time.time * 10f)));

                    const int segments = 48;
                    for (int i = 0; i < segments; i++)
                    {
                        float a = i / (float)segments * Mathf.PI * 2f;
                        // The whole offset is scaled by machineRadius, so the ring sits 0.25 × 11
                        // = 2.75 m above the placement point with an 11 m radius.
                        ring.SetPosition(i, placement.position + new Vector3(Mathf.Cos(a), 0.25f, Mathf.Sin(a)) * StaticValues.machineRadius);
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Special is still held when this state starts. It cancels only after being released
            // once and then pressed again.
            bool specialHeld = inputBank.skill4.down;
            if (!specialHeld) specialReleased = true;
            if (!inputBank.skill1.down) primaryWasDown = false;
            if (!inputBank.skill2.down) secondaryWasDown = false;

            bool confirm = (inputBank.skill1.down && !primaryWasDown) || testConfirm;
            // Cancel is checked first, so it wins if confirm and cancel arrive on the same tick.
            bool cancel = (inputBank.skill2.down && !secondaryWasDown) || (specialHeld && specialReleased) || testCancel;
            testConfirm = testCancel = false;

            if (cancel)
            {
                outer.SetNextStateToMain();
            }
            else if (confirm && placement.ok)
            {
                // A confirm while the placement is invalid does nothing, and aiming goes on.
                outer.SetNextState(new PepsiMachine { hasTarget = true, target = placement.position });
            }
            else if (characterBody.HasBuff(RoR2.DLC2Content.Buffs.DisableAllSkills))
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // On instances without authority these fields stay unset, so nothing is destroyed or
            // disposed.
            if (blueprintObject) Destroy(blueprintObject);
            if (ring) Destroy(ring.gameObject);
            if (hasCrosshair) crosshair.Dispose();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Pain;
        }
    }
}
