/*
 * Defines alternate skill states that time their effects off fixedAge in FixedUpdate after setting
 * up in OnEnter. Most fire one payload on the first frame fixedAge passes a set fraction of the
 * duration, and a bool keeps it to one firing. Sounds play on every machine, projectiles and
 * velocity changes only on the authority, and strikes, buffs, stacks and spawns only on the
 * server. Each state returns control by calling outer.SetNextStateToMain on the authority when its
 * timer runs out. AltUtil supplies the shared horizontal aim and burst effect.
 */
using System.Collections.Generic;
using EntityStates;
using PepsimanMod.Components;
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.States.Alt
{
    internal static class AltUtil
    {
        /// <summary>
        /// Drops the vertical part of the aim ray and normalizes the rest. When the aim is almost
        /// straight up or down (horizontal length under 0.01), it falls back to transform.forward
        /// rather than normalizing a near-zero vector.
        /// </summary>
        public static Vector3 FlatAim(BaseState s)
        {
            Ray r = s.GetAimRay();
            Vector3 v = new Vector3(r.direction.x, 0f, r.direction.z);
            if (v.sqrMagnitude < 0.0001f) v = s.transform.forward;
            return v.normalized;
        }

        public static readonly string OmniFx = "Prefabs/Effects/OmniEffect/OmniExplosionVFX";

        /// <summary>
        /// Loads the effect prefab by path on every call and spawns nothing if the load returns
        /// nothing. The final true is passed as EffectManager's transmit flag.
        /// </summary>
        public static void Burst(Vector3 position, float scale)
        {
            var fx = LegacyResourcesAPI.Load<GameObject>(OmniFx);
            if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = position, scale = scale }, true);
        }
    }

    // ----- Can Toss: the Punch button overlaid with the gun -----
    public class CanToss : BaseSkillState, IPepsimanClip
    {
        private float duration;
        private bool fired;

        public string ClipName => "PunchR";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1 this is 0.32 s, and the throw comes at 0.112 s. At attack speed 2
            // both halve, to 0.16 s and 0.056 s.
            duration = 0.32f / attackSpeedStat;
            StartAimMode(2f);
            characterBody.outOfCombatStopwatch = 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The swing sound plays on every machine, but only the authority fires the projectile,
            // so one copy is launched.
            if (!fired && fixedAge >= duration * 0.35f)
            {
                fired = true;
                Sfx.Play("punch_swing", characterBody, 0.8f, 0.06f);
                if (isAuthority)
                    AltProjectiles.Fire(AltProjectiles.canToss, GetAimRay(), gameObject,
                        damageStat * 1.4f, RollCrit(), 200f);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ----- Slam Dunk: the Uppercut button overlaid with Slam -----
    // Up first, then a dive-bomb to the ground that ends in a stunning slam.
    public class SlamDunk : BaseSkillState, IPepsimanClip
    {
        private float riseTime;
        private float landAt;
        private bool diveStarted;
        private bool slammed;
        private Vector3 dir;

        /// <summary>
        /// Picks the clip by phase: the rise clip until riseTime, the fall clip during the dive,
        /// and the landing clip once slammed is set.
        /// </summary>
        public string ClipName => fixedAge < riseTime ? "UppercutRise" : (slammed ? "Land" : "Fall");
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            StartAimMode(1.5f);
            float g = Mathf.Abs(Physics.gravity.y);
            bool inAir = characterMotor && !characterMotor.isGrounded;
            // If already airborne, the rise is cut to 0.04 s so the dive starts almost at once.
            // From the ground it lasts 0.22 s.
            riseTime = inAir ? 0.04f : 0.22f;
            // if a flier is aloft, rise straight up to its level so the floor-ward follow-through can hit it
            float launch = 15f;
            CharacterBody climbTarget = FlyerAssist.FindAbove(characterBody, characterBody.footPosition,
                dir, PepsimanPlugin.FlyerAssistRange, 2f);
            if (climbTarget)
            {
                // The launch is the speed that reaches height gain under gravity, sqrt(2·g·gain),
                // held between 15 and 24. riseTime becomes 85% of the time to apex, clamped
                // between the base rise and 0.75 s. For example, with gravity 20 and gain 8,
                // sqrt(320) ≈ 17.9, and 17.9 / 20 × 0.85 ≈ 0.76 clamps to 0.75.
                float gain = climbTarget.corePosition.y - characterBody.footPosition.y;
                launch = Mathf.Clamp(Mathf.Sqrt(2f * g * gain), 15f, 24f);
                riseTime = Mathf.Clamp(launch / g * 0.85f, riseTime, 0.75f);
            }
            // If airborne with no target, there is no launch. ForceUnground keeps a grounded motor
            // from snapping the new upward velocity back to the floor.
            if (isAuthority && characterMotor && (!inAir || climbTarget))
            {
                if (characterMotor.Motor) characterMotor.Motor.ForceUnground(0.1f);
                Vector3 v = characterMotor.velocity;
                v.y = launch;
                characterMotor.velocity = v;
            }
            // The armor lasts the rise plus 1.2 s, covering the dive and the slam.
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, riseTime + 1.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!diveStarted && fixedAge >= riseTime)
            {
                diveStarted = true;
                // pull everyone you'll plow through down to your path
                if (NetworkServer.active)
                    FlyerAssist.PullDown(characterBody, characterBody.corePosition, 5.2f, 33.6f);
                // The fall is measured from just above the feet, and 6 is assumed if no world
                // geometry lies within 250 units. A hit at distance 10.5 gives drop 10, so landAt
                // = riseTime + 10 / 42 ≈ riseTime + 0.24 s. Any drop under 5.04 uses the 0.12 s
                // minimum.
                float drop = 6f;
                if (Physics.Raycast(characterBody.footPosition + Vector3.up * 0.5f, Vector3.down,
                    out RaycastHit rh, 250f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    drop = Mathf.Max(0.5f, rh.distance - 0.5f);
                // at dive-bomb speed (42) the drop takes drop / 42 seconds, with a short minimum
                landAt = riseTime + Mathf.Max(0.12f, drop / 42f);
                Sfx.Play("uppercut_swing", characterBody);
            }
            // The authority zeroes horizontal motion and forces the dive speed every frame until
            // the slam. landAt is a timed estimate, so the slam fires on schedule whether or not
            // the body has touched down.
            if (diveStarted && !slammed && isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = 0f;
                v.z = 0f;
                v.y = -42f; // dive-bomb down
                characterMotor.velocity = v;
            }
            if (diveStarted && !slammed && fixedAge >= landAt)
            {
                slammed = true;
                Sfx.Play("machine_impact", characterBody.footPosition);
                if (isAuthority && characterMotor)
                {
                    // Bounces the body up at 17 after the slam. Horizontal velocity is kept, but
                    // the dive has already zeroed it.
                    Vector3 v = characterMotor.velocity;
                    v.y = 17f;
                    characterMotor.velocity = v;
                }
                if (NetworkServer.active)
                {
                    AltUtil.Burst(characterBody.footPosition, 6.5f);
                    Melee.Strike(characterBody, characterBody.footPosition + Vector3.up * 0.6f, 6.5f, new Melee.Hit
                    {
                        verticalAssist = true,
                        damageCoefficient = 5f,
                        fizzPerHit = 2f,
                        carryDuration = 0.4f,
                        holdAir = false,
                        launchSpeed = 12f,
                        grantBarrier = true,
                        force = 600f,
                        damageType = DamageType.Stun1s
                    });
                }
            }
            // Ends 0.25 s after the slam, or at 3 s regardless, as a fallback.
            if (isAuthority && ((slammed && fixedAge >= landAt + 0.25f) || fixedAge > 3f))
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ----- Roundhouse Rush: the Primary button overlaid with a kick -----
    public class RoundhouseRush : BaseSkillState, IPepsimanClip
    {
        private float duration;
        private bool fired;
        private Vector3 dir;
        /// <summary>
        /// Starts at the cap each time this state is entered and is passed by reference to every
        /// Parry.Sweep call, so all sweeps in one kick share one allowance.
        /// </summary>
        private float parryFizzLeft = PepsimanPlugin.ParryFizzCap;

        public string ClipName => "Kick";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1 the kick lasts 0.6 s. Parry sweeps run from 0.03 s to 0.48 s, the
            // strike lands at 0.18 s, and any state may interrupt from 0.36 s.
            duration = 0.6f / attackSpeedStat;
            dir = AltUtil.FlatAim(this);
            StartAimMode(0.5f + duration);
            characterBody.outOfCombatStopwatch = 0f;
            if (characterDirection) characterDirection.forward = dir;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The parry sweep repeats on every server frame inside the window, not just once.
            if (NetworkServer.active && fixedAge >= duration * 0.05f && fixedAge <= duration * 0.8f)
                Parry.Sweep(characterBody, characterBody.corePosition, 4.5f, ref parryFizzLeft);
            if (!fired && fixedAge >= duration * 0.3f)
            {
                fired = true;
                Sfx.Play("kick_swing", characterBody);
                if (NetworkServer.active)
                    Melee.Strike(characterBody, characterBody.corePosition, 4f, new Melee.Hit
                    {
                        verticalAssist = true,
                        damageCoefficient = 3.2f,
                        fizzPerHit = 1f,
                        carryDuration = 0f,
                        holdAir = false,
                        grantBarrier = true,
                        force = 1800f
                    });
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        // late in the swing anything may interrupt; before that only another skill can
        public override InterruptPriority GetMinimumInterruptPriority() =>
            fixedAge >= duration * 0.6f ? InterruptPriority.Any : InterruptPriority.Skill;
    }

    // ----- Shoulder Charge: the Sidewipe button overlaid with a long, body-slamming slide -----
    public class ShoulderCharge : BaseState, IPepsimanClip
    {
        /// <summary>
        /// Passed to every tick strike of one charge. The final bash is called without it.
        /// </summary>
        private readonly HashSet<HealthComponent> hitSet = new HashSet<HealthComponent>();
        private Vector3 dir;
        private float speed;
        private float tick;
        private bool bashed;

        public string ClipName => "SlideLoop";
        public float FitSeconds => 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            dir = AltUtil.FlatAim(this);
            // Speed is move speed × 2.4 plus a flat 8. A move speed of 7 gives 24.8 units per
            // second for the 0.6 s the state lasts.
            speed = moveSpeedStat * 2.4f + 8f;
            if (characterDirection) characterDirection.forward = dir;
            if (NetworkServer.active) characterBody.AddTimedBuff(Buffs.armored, 0.6f);
            Sfx.Play("slide", characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only horizontal velocity is overwritten, so gravity still acts on the vertical part.
            if (isAuthority && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.x = dir.x * speed;
                v.z = dir.z * speed;
                characterMotor.velocity = v;
                characterMotor.moveDirection = dir;
                if (characterDirection) characterDirection.forward = dir;
            }
            // tick starts at 0, so the first strike comes on the first server frame. With the 0.08
            // s refill, strikes repeat until 0.5 s, about seven in all.
            tick -= Time.fixedDeltaTime;
            if (NetworkServer.active && tick <= 0f && fixedAge < 0.5f)
            {
                tick = 0.08f;
                Melee.Strike(characterBody, characterBody.corePosition + dir * 1.4f, 2.6f, new Melee.Hit
                {
                    damageCoefficient = 3.5f,
                    fizzPerHit = 2f,
                    carryDuration = 0.6f,
                    holdAir = false,
                    grantBarrier = true
                }, hitSet);
            }
            // The bash fires once at 0.5 s, after the tick strikes stop. The state ends at 0.6 s,
            // when the armor from OnEnter also expires.
            if (!bashed && fixedAge >= 0.5f)
            {
                bashed = true;
                // the final bash at the end of the charge
                Sfx.Play("punch_hit", characterBody.corePosition + dir * 1.5f);
                if (NetworkServer.active)
                    Melee.Strike(characterBody, characterBody.corePosition + dir * 1.8f, 4f, new Melee.Hit
                    {
                        damageCoefficient = 2f,
                        fizzPerHit = 1f,
                        carryDuration = 0f,
                        grantBarrier = false,
                        force = 900f,
                        damageType = DamageType.Stun1s
                    });
            }
            if (isAuthority && fixedAge >= 0.6f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ----- Fizz Shake: spends 5 Fizz to detonate a stunning pulse around you -----
    public class FizzShake : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.45f;
        private bool fired;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(0.5f);
            Sfx.Play("can_open", characterBody);
            // The 5 stacks are taken on the server at entry, before the pulse at 0.18 s. A body
            // with no tracker loses nothing and still gets the pulse.
            if (NetworkServer.active)
            {
                var tracker = characterBody.GetComponent<FizzTracker>();
                if (tracker) tracker.LoseStacks(5);
                characterBody.AddTimedBuff(Buffs.armored, 0.9f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.4f)
            {
                fired = true;
                Sfx.Play("machine_impact", characterBody, 0.9f, 0.06f);
                if (NetworkServer.active)
                {
                    AltUtil.Burst(characterBody.corePosition, 9f);
                    // fizzPerHit is 0, so the pulse that costs Fizz gives none back.
                    Melee.Strike(characterBody, characterBody.corePosition, 9f, new Melee.Hit
                    {
                        damageCoefficient = 3.5f,
                        fizzPerHit = 0f,
                        carryDuration = 0f,
                        grantBarrier = true,
                        force = 2200f,
                        damageType = DamageType.Stun1s
                    });
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ----- Lob: the Soda Gun's overlay - a big parabolic shot -----
    public class Lob : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.5f;
        private bool fired;

        public string ClipName => "ThrowMachine";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(1f);
            characterBody.outOfCombatStopwatch = 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.4f)
            {
                fired = true;
                Sfx.Play("machine_throw", characterBody, 0.9f, 0.06f);
                if (isAuthority)
                {
                    Ray r = GetAimRay();
                    // Adding 0.18 upward before normalizing tilts the shot up. A level aim (1, 0,
                    // 0) becomes about (0.98, 0.18, 0), roughly 10 degrees above the horizon. The
                    // throw happens at 0.2 s.
                    r.direction = (r.direction + Vector3.up * 0.18f).normalized;
                    AltProjectiles.Fire(AltProjectiles.lob, r, gameObject, damageStat * 4f, RollCrit(), 800f);
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // ----- Vending Barricade: the Snack Tray's overlay — toss a dispenser cover near you -----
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
            if (!placed && fixedAge >= duration * 0.45f)
            {
                placed = true;
                // The cover goes 6 units ahead of the feet along the flat aim. The ray starts 4
                // above that point and reaches 30 down, so ground from 4 above to 26 below foot
                // level snaps the target. Otherwise the unsnapped point is used.
                Vector3 target = characterBody.footPosition + dir * 6f;
                if (Physics.Raycast(target + Vector3.up * 4f, Vector3.down, out RaycastHit rh,
                    30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    target = rh.point;
                Sfx.Play("machine_impact", target, 1.1f);
                // Uses the fortified prefab only when the scepter upgrade applies and that prefab
                // exists, otherwise the plain barricade. If the chosen prefab is missing, nothing
                // spawns.
                bool fortified = Scepter.Upgraded(characterBody, ScepterKind.Barricade) && Scepter.fortifiedBarricade;
                GameObject prefab = fortified ? Scepter.fortifiedBarricade : AltPrefabs.barricade;
                if (NetworkServer.active && prefab)
                {
                    GameObject go = Object.Instantiate(prefab, target, Quaternion.LookRotation(dir));
                    // Team, owner and damage are set only if the prefab carries a BarricadeAura.
                    // The object is logged and spawned either way.
                    var bar = go.GetComponent<BarricadeAura>();
                    if (bar)
                    {
                        bar.team = GetTeam();
                        bar.owner = gameObject;
                        bar.damage = damageStat * ScepterValues.dispenserCanDamage;
                    }
                    PepsimanPlugin.Log.LogInfo(
                        $"[Pepsiman] {(fortified ? "Fortified Dispenser" : "Vending Barricade")} placed at {target.ToString("F1")}");
                    NetworkServer.Spawn(go);
                    AltUtil.Burst(target, 4f);
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // ----- Pepsi Rush: the Healing Can's overlay — a quick boost, spends all Fizz for duration -----
    public class PepsiRush : BaseSkillState, IPepsimanClip
    {
        private const float duration = 0.45f;
        private bool started;

        public string ClipName => "UppercutWindup";
        public float FitSeconds => duration;

        public override void OnEnter()
        {
            base.OnEnter();
            Sfx.Play("voice_taunt", characterBody, 1f, 0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Everything below runs once, at 30% of the duration (0.135 s), and only on the
            // server.
            if (!started && fixedAge >= duration * 0.3f)
            {
                started = true;
                if (NetworkServer.active)
                {
                    var ft = characterBody.GetComponent<FizzTracker>();
                    // With the scepter upgrade, held stacks only lengthen the buff (overdriveBase
                    // plus overdrivePerFizz per stack). They are not consumed here, and
                    // OverdriveDrain.Begin is then called for the body.
                    if (Scepter.Upgraded(characterBody, ScepterKind.Rush))
                    {
                        // Overdrive: held stacks lengthen the buff, then they drain
                        int stacks = ft ? ft.Stacks : 0;
                        float overdriveDuration = ScepterValues.overdriveBase + ScepterValues.overdrivePerFizz * stacks;
                        characterBody.AddTimedBuff(Buffs.overdrive, overdriveDuration);
                        OverdriveDrain.Begin(characterBody);
                        AltUtil.Burst(characterBody.corePosition, 6.5f);
                        PepsimanPlugin.Log.LogInfo($"[Pepsiman] Pepsi Overdrive for {overdriveDuration:F1} s ({stacks} Fizz held)");
                        started = true; // prevent re-trigger
                    }
                    else
                    {
                        // Without the upgrade, every stack is consumed and each adds 0.4 s to a 3
                        // s base. Spending 5 gives a 5 s rush, and a body with no tracker gets 3
                        // s.
                        int spent = ft ? ft.ConsumeAll() : 0;
                        float dur = 3f + 0.4f * spent;
                        characterBody.AddTimedBuff(Buffs.pepsiRush, dur);
                        AltUtil.Burst(characterBody.corePosition, 5f);
                        PepsimanPlugin.Log.LogInfo($"[Pepsiman] Pepsi Rush for {dur:F1} s ({spent} Fizz)");
                    }
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
