/*
 * Faces the flattened aim, then at 0.325 s the server spawns a networked truck on the ground 4
 * units ahead. The truck gets its owner, team, crit roll and a damage value that rises with the
 * current Fizz stacks. The stack count is only read here.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    /// <summary>Brawler — Pepsi Truck Call: summon a truck whose damage scales with Fizz.</summary>
    public class PepsiTruckCall : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.65f;
        private bool called;
        private Vector3 dir;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // Direction is captured once on entry, so aim changes during the wind-up don't move
            // the spawn point or rotation.
            dir = AltUtil.FlatAim(this);
            StartAimMode(1f);
            if (characterDirection) characterDirection.forward = dir;
            Sfx.Play("voice_taunt", characterBody, 1f, 0f, 2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!called && fixedAge >= 0.325f)
            {
                called = true;
                // Skipped when the truck prefab is missing. Clients only flip the called flag.
                if (NetworkServer.active && AltPrefabs.truck)
                {
                    FizzTracker f = characterBody.GetComponent<FizzTracker>();
                    int fizz = f ? f.Stacks : 0;

                    // To snap to the ground, a ray is cast down from 6 above the spot for up to
                    // 30. On a miss the truck spawns at foot height.
                    Vector3 at = characterBody.footPosition + dir * 4f;
                    if (Physics.Raycast(at + Vector3.up * 6f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        at = h.point;

                    GameObject obj = Object.Instantiate(AltPrefabs.truck, at, Quaternion.LookRotation(dir));
                    PepsiTruck pepsiTruck = obj.GetComponent<PepsiTruck>();
                    // Owner, team, damage and crit are all assigned before NetworkServer.Spawn.
                    pepsiTruck.ownerObject = gameObject;
                    pepsiTruck.team = GetTeam();
                    // The multiplier is 8 + 0.3 per Fizz stack, so 20 stacks give 14 × the damage
                    // stat.
                    pepsiTruck.damage = damageStat * (8f + 0.3f * fizz);
                    pepsiTruck.crit = RollCrit();
                    NetworkServer.Spawn(obj);
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
