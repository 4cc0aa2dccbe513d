/*
 * Calls down the Pepsi Machine on a chosen spot after a short wind-up. The aim state passes in a
 * target; otherwise one is found from the aim ray on entry. The target is serialized with the
 * state, the Fizz stacks are consumed on the server, and at 49% of the duration the server spawns
 * the machine drop with damage scaled by those stacks.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using PepsimanMod.Components;
using PepsimanMod.Modules;

namespace PepsimanMod.States
{
    public class PepsiMachine : BaseSkillState
    {
        const float baseDuration = 1f;
        const float callFraction = 0.49f;
        const float throwRange = 22f;

        public bool hasTarget;
        public Vector3 target;

        float duration;
        bool called;
        int stacks;

        public float Duration => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("machine_throw", characterBody, 1f, 0.06f, 0f);
            if (Random.value < 0.5f) Sfx.Play("voice_taunt", characterBody, 1f, 0f, 4f);
            // Attack speed shortens the whole state: at 2.0 the duration is 0.5 s and the drop is
            // called at 0.245 s.
            duration = baseDuration / attackSpeedStat;
            StartAimMode(duration + 0.5f);

            // Stock is spent only by the authority, so it is deducted once.
            if (isAuthority && skillLocator && skillLocator.special) skillLocator.special.DeductStock(1);
            if (NetworkServer.active)
            {
                var fizz = characterBody.GetComponent<FizzTracker>();
                // All Fizz is spent on the server, where CallDown reads it; other peers keep 0.
                stacks = fizz ? fizz.ConsumeAll() : 0;
            }
            if (!hasTarget) target = FallbackTarget();
        }

        /// <summary>
        /// Tries the aim ray itself within throwRange (22 m) first. Failing that, it casts a 40 m
        /// downward ray from 6 m above a point 9 m ahead along the flattened aim. Failing both, it
        /// returns that 9 m point at foot height.
        /// </summary>
        Vector3 FallbackTarget()
        {
            var ray = GetAimRay();
            Vector3 flat = new Vector3(ray.direction.x, 0f, ray.direction.z).normalized;
            // Looking straight up or down flattens to zero, so the body's facing is used instead.
            if (flat == Vector3.zero) flat = transform.forward;
            Vector3 spot = characterBody.footPosition + flat * 9f;
            if (Physics.Raycast(ray, out RaycastHit hit, throwRange, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            if (Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out hit, 40f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return spot;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The called flag makes the drop happen once, even though the threshold stays passed
            // on later ticks.
            if (!called && fixedAge >= duration * callFraction)
            {
                called = true;
                if (NetworkServer.active) CallDown();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void CallDown()
        {
            // The damage coefficient interpolates from 6 to 15 by stacks/15: 0 stacks give 6×, 5
            // give 9×, and 15 give 15×.
            float t = stacks / (float)StaticValues.maxFizz;
            // Spawned lifted above the target and yawed 180° from the caster, so it faces back
            // toward them.
            GameObject drop = Object.Instantiate(Prefabs.machinePrefab, target + Vector3.up * Prefabs.machineSpawnLift, Quaternion.Euler(0f, characterBody.transform.eulerAngles.y + 180f, 0f));
            var d = drop.GetComponent<PepsiMachineDrop>();
            d.ownerObject = gameObject;
            d.team = GetTeam();
            d.damage = damageStat * Mathf.Lerp(StaticValues.machineMinDamage, StaticValues.machineMaxDamage, t);
            d.crit = RollCrit();
            d.stacks = stacks;
            NetworkServer.Spawn(drop);
        }

        /// <summary>
        /// hasTarget and target travel with the state, so receiving peers use the aimed spot rather
        /// than computing their own.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(hasTarget);
            writer.Write(target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            hasTarget = reader.ReadBoolean();
            target = reader.ReadVector3();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
