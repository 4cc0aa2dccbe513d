/*
 * Plays a 0.65 s throw and calls trucks once, at its midpoint. The server reads the current Fizz
 * stacks and works out one damage value shared by every truck. With the Scepter upgrade it spawns
 * several trucks fanned across lanes, or one truck otherwise. Each truck is placed on the ground 4
 * units ahead along its lane, given its owner, team, damage, crit and force scale, and then
 * spawned on the network. The authority leaves the state when the duration ends.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;

namespace PepsimanMod.States.Alt
{
    // Pepsi Truck: the throw animation, then a truck is spawned down the lane ahead. Stronger with Fizz.
    // Scepter (Pepsi Convoy) brings several trucks at once, fanned out, with their own damage and force scaling.
    public class PepsiTruckCall : BaseSkillState, IPepsimanClip
    {
        const float duration = 0.65f;
        bool called;
        Vector3 dir;

        public string ClipName { get { return "ThrowMachine"; } }
        public float FitSeconds { get { return duration; } }

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            StartAimMode(1f, false);
            if (characterDirection) characterDirection.forward = dir;
            Sfx.Play("voice_taunt", characterBody, 1f, 0f, 2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The called flag makes the call happen once, at 0.325 s, even though FixedUpdate runs
            // every step. Spawning itself is server-only.
            if (!called && fixedAge >= duration * 0.5f)
            {
                called = true;
                if (NetworkServer.active && AltPrefabs.truck)
                {
                    FizzTracker fizz = characterBody.GetComponent<FizzTracker>();
                    // Without a FizzTracker, stacks is 0 and damage is just 8 × damageStat ×
                    // dmgScale.
                    int stacks = fizz ? fizz.Stacks : 0;

                    Vector3 pos = characterBody.footPosition + dir * 4f + Vector3.up * 6f;
                    RaycastHit groundHit;
                    if (Physics.Raycast(pos, Vector3.down, out groundHit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        pos = groundHit.point;

                    bool convoy = Scepter.Upgraded(characterBody, ScepterKind.Truck);
                    // For a single truck with damageStat 12 and 10 Fizz, damage is 12 × (8 + 0.3 ×
                    // 10) = 132.
                    int trucks = convoy ? ScepterValues.convoyTrucks : 1;
                    float perFizz = convoy ? ScepterValues.convoyDamagePerFizz : 0.3f;
                    float dmgScale = convoy ? ScepterValues.convoyTruckDamageScale : 1f;
                    // Crit is rolled once, so every truck in a convoy shares the same result.
                    bool crit = RollCrit();
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] " + (convoy ? "Pepsi Convoy" : "Pepsi Truck") + ": " + trucks + " truck(s), damage per truck " +
                        (damageStat * (8f + perFizz * stacks) * dmgScale).ToString("F0") + ", " + stacks + " Fizz");

                    for (int i = 0; i < trucks; i++)
                    {
                        // Yaws are centered on the aim. Three trucks use offsets −1, 0 and +1
                        // times the spread, and a single truck uses 0.
                        float yaw = (i - (trucks - 1) * 0.5f) * ScepterValues.convoySpreadDegrees;
                        Vector3 laneDir = Quaternion.Euler(0f, yaw, 0f) * dir;
                        Vector3 lanePos = characterBody.footPosition + laneDir * 4f;
                        RaycastHit laneHit;
                        // The ray starts 6 above the lane point and reaches 30 down through world
                        // geometry. On a miss the truck stays at the flat point.
                        if (Physics.Raycast(lanePos + Vector3.up * 6f, Vector3.down, out laneHit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            lanePos = laneHit.point;

                        // Each truck faces its own lane direction.
                        GameObject truck = UnityEngine.Object.Instantiate(AltPrefabs.truck, lanePos, Quaternion.LookRotation(laneDir));
                        PepsiTruck pepsiTruck = truck.GetComponent<PepsiTruck>();
                        // Every field is set before NetworkServer.Spawn, so the spawned truck
                        // starts with its configuration.
                        pepsiTruck.ownerObject = gameObject;
                        pepsiTruck.team = GetTeam();
                        pepsiTruck.damage = damageStat * (8f + perFizz * stacks) * dmgScale;
                        pepsiTruck.crit = crit;
                        pepsiTruck.convoy = convoy;
                        pepsiTruck.forceScale = convoy ? ScepterValues.convoyForceScale : 1f;
                        NetworkServer.Spawn(truck);
                    }
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
