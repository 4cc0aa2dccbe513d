/*
 * A skill state that calls down a vending machine. On entry the authority spends one special stock
 * and the server takes all of the thrower's Fizz. Once 49% of the attack-speed-scaled duration has
 * passed, the server spawns the machine drop at the target, with damage scaled by the Fizz it took
 * and optional scepter extras. The target comes from the aiming state through public fields that
 * are serialized to other instances, or from a fallback raycast when none was chosen.
 */
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States
{
    public class PepsiMachine : BaseSkillState
    {
        /// <summary>
        /// Divided by attack speed. At attack speed 2 the state lasts 0.5 s and the machine is
        /// called at 0.245 s.
        /// </summary>
        private const float baseDuration = 1f;
        private const float callFraction = 0.49f;
        private const float throwRange = 22f;

        /// <summary>
        /// The aiming state sets these when it builds this state. OnSerialize and OnDeserialize
        /// send them, so every instance aims at the same point.
        /// </summary>
        public bool hasTarget;
        public Vector3 target;
        public float Duration => duration;

        private float duration;
        private bool called;
        private int stacks;

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("machine_throw", base.characterBody, 1f, 0.06f, 0f);
            if (UnityEngine.Random.value < 0.5f) Sfx.Play("voice_taunt", base.characterBody, 1f, 0f, 4f);
            duration = baseDuration / attackSpeedStat;
            // Aim mode lasts half a second past the end of the state.
            StartAimMode(duration + 0.5f);

            if (isAuthority && skillLocator && skillLocator.special)
                skillLocator.special.DeductStock(1);

            // Fizz is taken only on the server, which is the only place CallDown runs. Elsewhere
            // stacks stays 0, and a body without a tracker also gives 0.
            if (NetworkServer.active)
            {
                FizzTracker fizzTracker = characterBody.GetComponent<FizzTracker>();
                stacks = fizzTracker ? fizzTracker.ConsumeAll() : 0;
            }

            // Without a chosen point each instance works out its own target.
            if (!hasTarget) target = FallbackTarget();
        }

        /// <summary>
        /// Used when the machine activates without a chosen point: aims at the world along the
        /// aim ray, else at the ground ahead.
        /// </summary>
        private Vector3 FallbackTarget()
        {
            // First the aim ray is tested against world geometry up to 22 m. If that misses, a ray
            // is cast 40 m down from 6 m above a point 9 m ahead of the feet. If both miss, that
            // point ahead is used as is.
            Ray aim = GetAimRay();
            Vector3 flat = new Vector3(aim.direction.x, 0f, aim.direction.z).normalized;
            // Aiming straight up or down flattens to a zero vector, so body forward is used
            // instead.
            if (flat == Vector3.zero) flat = transform.forward;

            Vector3 ahead = characterBody.footPosition + flat * 9f;
            if (Physics.Raycast(aim, out RaycastHit hit, throwRange, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            if (Physics.Raycast(ahead + Vector3.up * 6f, Vector3.down, out hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return ahead;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The called flag makes the drop fire once per state, even though the condition stays
            // true on later ticks.
            if (!called && fixedAge >= duration * callFraction)
            {
                called = true;
                if (NetworkServer.active) CallDown();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void CallDown()
        {
            // Fizz is turned into a 0..1 fraction. With 5 stacks that is 5 / 15 ≈ 0.333, and
            // Lerp(6, 15, 0.333) = 9 × damageStat. Mathf.Lerp clamps the fraction, so values above
            // 1 still give 15.
            float fizz01 = stacks / (float)StaticValues.maxFizz;

            // The machine spawns machineSpawnLift above the target, with its yaw turned 180° from
            // the body's facing.
            GameObject machine = Object.Instantiate(Prefabs.machinePrefab, target + Vector3.up * Prefabs.machineSpawnLift, Quaternion.Euler(0f, characterBody.transform.eulerAngles.y + 180f, 0f));
            PepsiMachineDrop drop = machine.GetComponent<PepsiMachineDrop>();
            drop.ownerObject = gameObject;
            drop.team = GetTeam();
            drop.damage = damageStat * Mathf.Lerp(StaticValues.machineMinDamage, StaticValues.machineMaxDamage, fizz01);
            drop.crit = RollCrit();
            drop.stacks = stacks;

            // The scepter version needs both the upgrade and a loaded bigMachine prefab.
            if (Scepter.Upgraded(characterBody, ScepterKind.Machine) && Scepter.bigMachine)
            {
                PepsimanPlugin.Log.LogInfo($"[Pepsiman] Vending Apocalypse: {ScepterValues.cansPerPair} cans per pair, "
                    + $"second machine after the first lands (+{ScepterValues.secondDelay:F2} s)");
                drop.cansPerPair = ScepterValues.cansPerPair;
                drop.canExplodeDamage = damageStat * ScepterValues.canExplosionDamage;
                drop.championFizzBurst = true;
                drop.followUpPrefab = Scepter.bigMachine;
                drop.followUpDelay = ScepterValues.secondDelay;
                drop.followUpDamageScale = ScepterValues.secondDamageScale;
            }
            // The drop fields are all set before Spawn, so the spawned object starts fully
            // configured.
            NetworkServer.Spawn(machine);
        }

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

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
