/*
 * Fixes the facing on entry, then at 0.2475 s picks a ground point 6 units ahead. When the prefab
 * exists, the server spawns a networked barricade there facing that way, with its aura on the
 * caster's team. The impact sound plays on every peer at that point.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Overlord — Vending Barricade: place a deployable vending-machine barricade.</summary>
    public class VendingBarricade : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.55f;
        private bool placed;
        private Vector3 dir;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            StartAimMode(1f);
            if (characterDirection) characterDirection.forward = dir;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!placed && fixedAge >= 0.2475f)
            {
                placed = true;
                // Cast down from 4 above the spot for up to 30 to snap to the ground. On a miss
                // the barricade sits at foot height.
                Vector3 at = characterBody.footPosition + dir * 6f;
                if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    at = h.point;
                Sfx.Play("machine_impact", at, 1.1f);

                if (NetworkServer.active && AltPrefabs.barricade)
                {
                    GameObject obj = Object.Instantiate(AltPrefabs.barricade, at, Quaternion.LookRotation(dir));
                    BarricadeAura aura = obj.GetComponent<BarricadeAura>();
                    // Team is set before Spawn. A prefab without BarricadeAura still spawns, just
                    // with no team assigned.
                    if (aura) aura.team = GetTeam();
                    NetworkServer.Spawn(obj);
                    AltUtil.Burst(at, 4f);
                }
            }

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// PrioritySkill stops ordinary skills from cancelling before placement.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
