/*
 * Lets the player place the Pepsi Machine before it is called. Each frame the authority runs the
 * Captain supply-drop placement test on the aim ray and shows the vanilla blueprint plus a pulsing
 * ring of the machine's radius. Each fixed tick reads button edges: primary confirms a valid spot
 * and hands it to PepsiMachine, while secondary or a second special press cancels. Everything
 * created here is destroyed on exit.
 */
using EntityStates;
using EntityStates.Captain.Weapon;
using RoR2;
using RoR2.UI;
using UnityEngine;
using PepsimanMod.Modules;

namespace PepsimanMod.States
{
    public class PepsiMachineAim : BaseSkillState
    {
        /// <summary>
        /// Set from outside to simulate a confirm or cancel; read and cleared on the next fixed
        /// tick.
        /// </summary>
        internal static bool testConfirm;
        internal static bool testCancel;

        /// <summary>
        /// Refreshed in Update and read by FixedUpdate; until the first Update it is default, so ok
        /// is false and no confirm can pass.
        /// </summary>
        SetupSupplyDrop.PlacementInfo placement;
        GameObject blueprintObject;
        BlueprintController blueprint;
        CrosshairUtils.OverrideRequest crosshair;
        bool hasCrosshair;

        LineRenderer ring;
        Material ringMaterial;
        /// <summary>
        /// Special counts as a cancel only after it has been seen released once, so the press that
        /// opened aiming does not close it.
        /// </summary>
        bool specialReleased;
        bool primaryWasDown;
        bool secondaryWasDown;

        public override void OnEnter()
        {
            base.OnEnter();
            // Non-authority peers create nothing; all aiming visuals and input exist only on the
            // controlling client.
            if (!isAuthority) return;

            // Buttons already held on entry are ignored until released, so a held primary cannot
            // confirm instantly.
            primaryWasDown = inputBank && inputBank.skill1.down;
            secondaryWasDown = inputBank && inputBank.skill2.down;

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

            // landing ring; vanilla's blueprint is flat, this one reads from across the room
            var ringObject = new GameObject("PepsiAimRing");
            ring = ringObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            // 48 points closed into a loop.
            ring.positionCount = 48;
            ring.widthMultiplier = 0.25f;
            ringMaterial = Art.LineMaterial(StaticValues.pepsiBlue);
            ring.sharedMaterial = ringMaterial;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            StartAimMode(10f, false);
        }

        public override void Update()
        {
            base.Update();
            if (!isAuthority) return;
            placement = SetupSupplyDrop.GetPlacementInfo(GetAimRay(), gameObject);
            if (blueprint) blueprint.PushState(placement.position, placement.rotation, placement.ok);
            if (ring)
            {
                ring.enabled = placement.ok;
                if (placement.ok)
                {
                    // The lerp factor 0.5 + 0.5·sin(10t) runs from 0 to 1 with a period of about
                    // 0.63 s, so the colour swings between pepsiRed and white.
                    Art.SetLineColor(ringMaterial, Color.Lerp(StaticValues.pepsiRed, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.time * 10f)));
                    for (int i = 0; i < 48; i++)
                    {
                        float a = i / 48f * Mathf.PI * 2f;
                        // The whole offset is scaled by machineRadius (11), so the ring has an 11
                        // m radius and sits 2.75 m above the placement point.
                        ring.SetPosition(i, placement.position + new Vector3(Mathf.Cos(a), 0.25f, Mathf.Sin(a)) * StaticValues.machineRadius);
                    }
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            bool special = inputBank.skill4.down;
            if (!special) specialReleased = true;
            if (!inputBank.skill1.down) primaryWasDown = false;
            if (!inputBank.skill2.down) secondaryWasDown = false;

            bool confirm = (inputBank.skill1.down && !primaryWasDown) || testConfirm;
            bool cancel = (inputBank.skill2.down && !secondaryWasDown) || (special && specialReleased) || testCancel;
            // Test flags are one-shot and are cleared whether or not they acted.
            testConfirm = testCancel = false;
            // Cancel is checked first, so it wins when both arrive in the same tick.
            if (cancel) { outer.SetNextStateToMain(); return; }
            // A confirm on an invalid spot is dropped, and aiming continues.
            if (confirm && placement.ok)
            {
                outer.SetNextState(new PepsiMachine { hasTarget = true, target = placement.position });
                return;
            }
            // A disable-all-skills debuff ends aiming; no stock has been spent at this point.
            if (characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills.buffIndex)) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // This cleanup also runs when another state interrupts aiming.
            if (blueprintObject) Destroy(blueprintObject);
            if (ring) Destroy(ring.gameObject);
            if (hasCrosshair) crosshair.Dispose();
            base.OnExit();
        }

        /// <summary>
        /// Pain priority keeps ordinary skill states from cutting aiming short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Pain; }
    }
}
