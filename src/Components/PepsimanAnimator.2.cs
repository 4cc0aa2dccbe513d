/*
 * Drives the model's Animator locally each frame from the body's state. Update picks one clip by
 * priority: Idle until a body is found, then Death, a clip set by the active weapon or body skill
 * state, a short Flinch after taking damage, and finally locomotion from the motor's velocity.
 * Play cross-fades only when the choice changes and sets the Animator speed so an attack clip's
 * length fits its state's time, or to a movement-based scale otherwise. The body is bound lazily
 * through the parent CharacterModel, and the damage subscription made when binding is removed on
 * destroy.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // The model's own Animator is driven locally from game state, with fit playback so an
    // attack clip spans its state's true duration.
    public class PepsimanAnimator : MonoBehaviour
    {
        private Animator anim;
        private CharacterBody body;
        private CharacterMotor motor;
        private CharacterDirection direction;
        private EntityStateMachine weaponEsm;
        private EntityStateMachine bodyEsm;
        /// <summary>
        /// Clip lengths by name; a name is only cross-faded if a clip with that name exists, so
        /// Animator states must carry their clip's name, and duplicate clip names keep the last
        /// length.
        /// </summary>
        private readonly Dictionary<string, float> lengths = new Dictionary<string, float>();
        /// <summary>
        /// Last chosen clip, so cross-fades fire only on a change.
        /// </summary>
        private string current;
        private float airTime;
        private bool wasGrounded = true;
        private float landUntil;
        private float flinchUntil;
        /// <summary>
        /// Peak downward speed during the current airborne spell, cleared on touchdown.
        /// </summary>
        private float fallSpeed;
        private bool subscribed;
        private float lastLog;
        private CharacterModel characterModel;

        private void Start()
        {
            anim = GetComponent<Animator>();
            if (!anim || !anim.runtimeAnimatorController)
            {
                // Without an Animator or controller the driver switches itself off, so Update
                // never runs.
                enabled = false;
                return;
            }
            // Root motion off: the rig motion must not drive the body.
            anim.applyRootMotion = false;
            // Keep animating while the body sits off-camera, so the model does not freeze in bind pose.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (var clip in anim.runtimeAnimatorController.animationClips)
            {
                lengths[clip.name] = clip.length;
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] animator driver started on " + name + ": " + lengths.Count + " clips, model=" + (GetComponentInParent<CharacterModel>() != null));
            characterModel = GetComponentInParent<CharacterModel>();
            // The model may exist before its body is linked, so this can resolve on a later frame.
            ResolveBody();
        }

        private bool ResolveBody()
        {
            if (body)
            {
                return true;
            }
            var model = characterModel ? characterModel.body : null;
            if (!model)
            {
                return false;
            }
            body = model;
            motor = body.characterMotor;
            direction = body.GetComponent<CharacterDirection>();
            weaponEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            bodyEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            // Only the call that binds the body gets here, because later calls return early, so
            // the handler is added once and the flag tells OnDestroy to remove it.
            GlobalEventManager.onClientDamageNotified += OnDamage;
            subscribed = true;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] animator driver bound to body " + body.name);
            return true;
        }

        private void OnDestroy()
        {
            if (subscribed)
            {
                GlobalEventManager.onClientDamageNotified -= OnDamage;
            }
        }

        private void OnDamage(DamageDealtMessage msg)
        {
            // Only damage above zero landing on this body from someone else starts a flinch.
            if (msg == null || !body || msg.victim != body.gameObject || msg.damage <= 0f || msg.attacker == body.gameObject)
            {
                return;
            }
            // A 0.3 s window; in Update, attack clips still take priority over it.
            flinchUntil = Time.time + 0.3f;
        }

        private void Update()
        {
            if (!anim)
            {
                return;
            }
            if (!body)
            {
                ResolveBody();
            }
            string clip;
            float fit = 0f;
            float speedScale = 1f;
            if (!body)
            {
                clip = "Idle";
            }
            else if (body.healthComponent && !body.healthComponent.alive)
            {
                clip = "Death";
            }
            else if (AttackClip(out clip, out fit))
            {
                // the active state picked the clip
            }
            else if (Time.time < flinchUntil)
            {
                clip = "Flinch";
            }
            else
            {
                Locomotion(out clip, out speedScale);
            }
            Play(clip, fit, speedScale);
        }

        private bool AttackClip(out string clip, out float fit)
        {
            clip = null;
            fit = 0f;
            var weapon = weaponEsm ? weaponEsm.state : null;
            // Here body is the Body machine's current state, shadowing the field.
            var body = bodyEsm ? bodyEsm.state : null;
            // Priority order: a weapon state that names its clip, then such a body state, then
            // slide, punch, uppercut and machine states; the first match wins.
            if (weapon is IPepsimanClip owned && !string.IsNullOrEmpty(owned.ClipName))
            {
                // State-owned skill animation: the state names its own clip and fit.
                clip = owned.ClipName;
                fit = owned.FitSeconds;
                return true;
            }
            if (body is IPepsimanClip bodyOwned && !string.IsNullOrEmpty(bodyOwned.ClipName))
            {
                clip = bodyOwned.ClipName;
                fit = bodyOwned.FitSeconds;
                return true;
            }
            if (body is States.Slide)
            {
                float age = body.fixedAge;
                // Slide phases follow state age: start under 0.12 s fitted to 0.14 s, loop until
                // 0.55 s at speed 1 (fit 0), then end fitted to 0.2 s.
                clip = age < 0.12f ? "SlideStart" : age < 0.55f ? "SlideLoop" : "SlideEnd";
                fit = clip == "SlideStart" ? 0.14f : clip == "SlideEnd" ? 0.2f : 0f;
                return true;
            }
            if (weapon is States.Punch punch)
            {
                // The state resolves its own clip and fit.
                clip = punch.Clip;
                fit = punch.ClipFitSeconds;
                return true;
            }
            if (weapon is States.Uppercut uppercut)
            {
                // The first 35% winds up, the rest rises.
                float cut = uppercut.Duration * 0.35f;
                // With a Duration of 1 s, the windup is fitted to 0.35 s and the rise to the
                // remaining 0.65 s.
                clip = weapon.fixedAge < cut ? "UppercutWindup" : "UppercutRise";
                fit = clip == "UppercutWindup" ? cut : uppercut.Duration - cut;
                return true;
            }
            if (weapon is States.PepsiMachine machine)
            {
                clip = "ThrowMachine";
                fit = machine.Duration;
                return true;
            }
            if (weapon is States.PepsiMachineAim)
            {
                // Aiming reuses the windup clip with no fit, so it plays at speed 1.
                clip = "UppercutWindup";
                return true;
            }
            return false;
        }

        private void Locomotion(out string clip, out float speedScale)
        {
            speedScale = 1f;
            // Without a motor the body counts as grounded and still, which yields Idle.
            bool grounded = motor ? motor.isGrounded : true;
            var velocity = motor ? motor.velocity : Vector3.zero;

            var flat = new Vector3(velocity.x, 0f, velocity.z);
            if (!grounded)
            {
                airTime += Time.deltaTime;
                // Air time and peak fall speed only update while Locomotion runs; during attack
                // clips they freeze, so landing mid-attack can still play Land afterward.
                fallSpeed = Mathf.Max(fallSpeed, -velocity.y);
                // JumpStart plays while under 0.45 s airborne and rising faster than 1, Fall once
                // sinking faster than 8, and AirLoop otherwise.
                clip = airTime < 0.45f && velocity.y > 1f ? "JumpStart" : velocity.y < -8f ? "Fall" : "AirLoop";
                wasGrounded = false;
                return;
            }
            // Only a touchdown after falling faster than 6 plays Land, for 0.22 s.
            if (!wasGrounded && fallSpeed > 6f)
            {
                landUntil = Time.time + 0.22f;
            }
            wasGrounded = true;
            airTime = 0f;
            fallSpeed = 0f;
            if (Time.time < landUntil)
            {
                clip = "Land";
                return;
            }
            float speed = flat.magnitude;
            if (speed < 0.6f)
            {
                clip = "Idle";
                return;
            }
            var facing = direction ? direction.forward : body.transform.forward;
            facing.y = 0f;
            facing.Normalize();
            // Forward and side are the movement direction's parts along facing and facing-right;
            // above 0.5 or below -0.5 forward gives a forward or backward sprint, otherwise a
            // strafe.
            float forward = Vector3.Dot(flat.normalized, facing);
            float side = Vector3.Dot(flat.normalized, Vector3.Cross(Vector3.up, facing));
            // A positive side value means movement toward facing-right, which picks the StrafeR clip.
            clip = forward > 0.5f ? "SprintForward" : forward < -0.5f ? "SprintBackward" : side > 0f ? "SprintStrafeR" : "SprintStrafeL";
            // Playback scales with ground speed, with 11 giving 1: speed 5.5 gives 0.5, and speed
            // 22 is capped at 1.8.
            speedScale = Mathf.Clamp(speed / 11f, 0.5f, 1.8f);
        }

        private void Play(string clip, float fit, float speedScale)
        {
            // The 0.07 s cross-fade starts only on a change; an unknown name logs a warning and is
            // still stored as current, so it is not retried every frame.
            if (clip != current)
            {
                if (lengths.ContainsKey(clip))
                {
                    anim.CrossFadeInFixedTime(clip, 0.07f);
                }
                else
                {
                    PepsimanPlugin.Log.LogWarning("[Pepsiman] animator: no clip named " + clip);
                }
                // Switch logs are throttled to one per 0.2 s.
                if (body && Time.time - lastLog > 0.2f)
                {
                    lastLog = Time.time;
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] anim -> " + clip + " (speed " + (motor ? new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude : 0f).ToString("F1") + ", grounded " + (motor ? motor.isGrounded : true) + ")");
                }
                current = clip;
            }
            // Fit onto the state's true duration (attacks), else keep full speed (locomotion).
            float length;
            if (fit > 0f && lengths.TryGetValue(clip, out length) && length > 0.01f)
            {
                // Speed is set every frame: a 1.2 s clip fitted into 0.6 s plays at 2, while a
                // missing clip or zero fit falls back to speedScale.
                anim.speed = length / fit;
            }
            else
            {
                anim.speed = speedScale;
            }
        }
    }
}
