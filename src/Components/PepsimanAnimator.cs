using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Drives the model's mecanim rig from the character's own state machines: locomotion,
    // air and landing from CharacterMotor, flinches from damage notifications, and action
    // clips from the live EntityState types. Root motion stays off — the physics motor owns
    // position. Clips are fitted to the state durations.
    public class PepsimanAnimator : MonoBehaviour
    {
        private Animator anim;
        private CharacterBody body;
        private CharacterMotor motor;
        private CharacterDirection direction;
        private EntityStateMachine weaponEsm;
        private EntityStateMachine bodyEsm;
        private readonly Dictionary<string, float> lengths = new Dictionary<string, float>();

        private string current;
        private float airTime;
        private float landUntil;
        private float flinchUntil;
        private bool wasGrounded = true;
        private float fallSpeed;
        private bool subscribed;
        private float lastLog;
        private CharacterModel characterModel;

        // Layered rig: an action plays on the Upper layer over the Base locomotion.
        // Detected off the rig itself: only a layered controller has more than one layer.
        private bool layered;
        private string upperCurrent;
        private float upperWeight;

        private const float LandSeconds = 0.16f;

        // Clips that belong on the Upper layer: the swings the layered graph blends over walk.
        // Locomotion/flinch/forced postures stay on the base.
        private static readonly HashSet<string> UpperClips = new HashSet<string>
        {
            "PunchL", "PunchR", "ThrowMachine", "UppercutWindup"
        };

        private void Start()
        {
            anim = GetComponent<Animator>();
            if (!anim || !anim.runtimeAnimatorController) { enabled = false; return; }
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; // never freeze out of camera
            foreach (AnimationClip c in anim.runtimeAnimatorController.animationClips) lengths[c.name] = c.length;
            // If Start bails out because there is no Animator or controller, the component is
            // disabled and never binds.
            layered = anim.layerCount > 1;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] animator driver started on " + name + ": " + lengths.Count + " clips, model=" + (GetComponentInParent<CharacterModel>() != null));
            characterModel = GetComponentInParent<CharacterModel>();
            ResolveBody();
        }

        // The rig can come alive before the model has its body, so binding is retried
        // from Update until it succeeds.
        private bool ResolveBody()
        {
            if (body) return true;
            CharacterBody resolved = characterModel ? characterModel.body : null;
            if (!resolved) return false;
            body = resolved;
            motor = body.characterMotor;
            direction = body.GetComponent<CharacterDirection>();
            weaponEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            bodyEsm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            GlobalEventManager.onClientDamageNotified += OnDamage;
            subscribed = true;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] animator driver bound to body " + body.name);
            return true;
        }

        private void OnDestroy()
        {
            if (subscribed) GlobalEventManager.onClientDamageNotified -= OnDamage;
        }

        private void OnDamage(DamageDealtMessage msg)
        {
            // Only positive damage from someone else starts a flinch. Self-damage and zero hits
            // are ignored.
            if (msg != null && body && ReferenceEquals(msg.victim, body.gameObject) && msg.damage > 0f && !ReferenceEquals(msg.attacker, body.gameObject))
                flinchUntil = Time.time + 0.3f;
        }

        private void Update()
        {
            if (!anim) return;
            if (!body) ResolveBody();
            string want;
            float fit = 0f;
            float speedScale = 1f;

            // Priority order: no body, then death, then an action clip, then a flinch, then
            // locomotion.
            if (!body) want = "Idle";
            else if (body.healthComponent && !body.healthComponent.alive) want = "Death";
            else if (AttackClip(out want, out fit)) { }
            else if (Time.time < flinchUntil) want = "Flinch";
            else Locomotion(out want, out speedScale);

            // Layered rig: an action over the walk plays on the Upper layer while the Base keeps
            // running the locomotion clip.
            if (layered && body && UpperClips.Contains(want))
            {
                string action = want;
                float actionFit = fit;
                string under;
                // Locomotion runs only here or when nothing else wins. Air time and landing
                // detection therefore pause while a base-layer action or a flinch plays.
                Locomotion(out under, out float walkScale);
                // fitOut is always zero after Locomotion, so the walk plays by its speed scale.
                Play(under, fitOut, walkScale);
                PlayUpper(action, actionFit);
                return;
            }
            // Passing null lets the Upper layer weight fade out rather than cut.
            if (layered) PlayUpper(null, 0f);
            Play(want, fit, speedScale);
        }

        // Upper-layer action: crossfade the clip in, then weight back out when the action
        // ends, speed fitted to its window.
        private void PlayUpper(string clip, float fit)
        {
            if (clip != upperCurrent)
            {
                if (clip != null)
                    anim.CrossFadeInFixedTime(clip, 0.06f, 1);
                upperCurrent = clip;
            }
            // Weight in fast (an arm move), back out slow (the arm settles over the walk).
            upperWeight = Mathf.MoveTowards(upperWeight, clip != null ? 1f : 0f,
                Time.deltaTime / (clip != null ? 0.06f : 0.14f));
            anim.SetLayerWeight(1, upperWeight);
            float upperScale = 1f;
            // A 0.5 s clip fitted to 0.25 s plays at speed 2.
            if (clip != null && fit > 0f && lengths.TryGetValue(clip, out float natural) && natural > 0.01f)
                upperScale = natural / fit;
            anim.SetFloat("UpperSpeed", upperScale);
        }

        // The character-specific EntityState types give the rig the clip to play.
        private bool AttackClip(out string clip, out float fit)
        {
            clip = null;
            fit = 0f;

            EntityState w = weaponEsm ? weaponEsm.state : null;
            EntityState b = bodyEsm ? bodyEsm.state : null;

            // Explicit contract first — any state, any character (see IPepsimanClip).
            if (w is IPepsimanClip namedW && !string.IsNullOrEmpty(namedW.ClipName))
            { clip = namedW.ClipName; fit = namedW.FitSeconds; return true; }
            if (b is IPepsimanClip namedB && !string.IsNullOrEmpty(namedB.ClipName))
            { clip = namedB.ClipName; fit = namedB.FitSeconds; return true; }

            // Slide: start -> loop (held) -> end, phased off the state's own age.
            if (b is PepsimanMod.States.Slide slide)
            {
                float age = slide.fixedAge;
                // Slide phases: under 0.12 s plays start, up to 0.55 s plays loop, and after that
                // plays end. The loop has no fit and plays at its natural length.
                clip = age < 0.12f ? "SlideStart" : (age < 0.55f ? "SlideLoop" : "SlideEnd");
                fit = clip == "SlideStart" ? 0.14f : (clip == "SlideEnd" ? 0.20f : 0f);
                return true;
            }
            if (w is PepsimanMod.States.Punch punch) { clip = punch.Clip; fit = punch.ClipFitSeconds; return true; }
            if (w is PepsimanMod.States.Uppercut up)
            {
                // The windup takes 35% of the duration. With a Duration of 1, it gets 0.35 s and
                // the rise gets 0.65 s.
                float windup = up.Duration * 0.35f;
                clip = up.fixedAge < windup ? "UppercutWindup" : "UppercutRise";
                fit = clip == "UppercutWindup" ? windup : (up.Duration - windup);
                return true;
            }
            if (w is PepsimanMod.States.PepsiMachine machine) { clip = "ThrowMachine"; fit = machine.Duration; return true; }
            // No fit is set, so the clip plays at its natural length.
            if (w is PepsimanMod.States.PepsiMachineAim) { clip = "UppercutWindup"; return true; }
            return false;
        }

        // The fit of the last computed locomotion clip.
        private float fitOut;

        private void Locomotion(out string clip, out float speedScale)
        {
            speedScale = 1f;
            fitOut = 0f;
            // Without a motor the body counts as grounded and still.
            bool grounded = !motor || motor.isGrounded;
            Vector3 vel = motor ? motor.velocity : Vector3.zero;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);

            if (!grounded)
            {
                airTime += Time.deltaTime;
                fallSpeed = Mathf.Max(fallSpeed, -vel.y);
                // JumpStart plays only in the first 0.45 s of air while rising faster than 1.
                // Falling faster than 8 gives Fall, and anything else gives AirLoop.
                clip = (airTime < 0.45f && vel.y > 1f) ? "JumpStart" : (vel.y < -8f ? "Fall" : "AirLoop");
                wasGrounded = false;
                return;
            }
            // Land plays for 0.22 s, and only after the fall peaked faster than 6.
            if (!wasGrounded && fallSpeed > 6f) landUntil = Time.time + 0.22f;
            wasGrounded = true;
            airTime = 0f;
            fallSpeed = 0f;

            if (Time.time < landUntil) { clip = "Land"; return; }

            float speed = flat.magnitude;
            // Below 0.6 horizontal speed the body counts as idle.
            if (speed < 0.6f) { clip = "Idle"; return; }

            Vector3 look = direction ? direction.forward : body.transform.forward;
            look.y = 0f;
            look.Normalize();
            float fwd = Vector3.Dot(flat.normalized, look);
            float right = Vector3.Dot(flat.normalized, Vector3.Cross(Vector3.up, look));
            clip = fwd > 0.5f ? "SprintForward" : fwd < -0.5f ? "SprintBackward" : right > 0f ? "SprintStrafeR" : "SprintStrafeL";
            // A speed of 11 plays at 1. The scale clamps at 0.5 for 5.5 and below, and at 1.8 for
            // 19.8 and above.
            speedScale = Mathf.Clamp(speed / 11f, 0.5f, 1.8f);
        }

        private void Play(string clip, float fit, float speedScale)
        {
            if (clip != current)
            {
                // current is set even for a missing clip, so the warning fires once per change,
                // not every frame.
                if (lengths.ContainsKey(clip)) anim.CrossFadeInFixedTime(clip, 0.1f);
                else PepsimanPlugin.Log.LogWarning("[Pepsiman] animator: no clip named " + clip);
                // The log is throttled to one entry every 0.2 s.
                if (body && Time.time - lastLog > 0.2f)
                {
                    lastLog = Time.time;
                    PepsimanPlugin.Log.LogInfo("[Pepsiman] anim -> " + clip + " (speed " + (motor ? new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude : 0f).ToString("F1") + ", grounded " + (!motor || motor.isGrounded) + ")");
                }
                current = clip;
            }
            float playSpeed = speedScale;
            // A fit overrides the locomotion speed scale.
            if (fit > 0f && lengths.TryGetValue(clip, out float natural) && natural > 0.01f)
                playSpeed = natural / fit;
            // On a layered rig the Speed parameter drives the base layer — setting the whole
            // Animator.speed would scale upper-layer actions too.
            if (layered) { anim.speed = 1f; anim.SetFloat("Speed", playSpeed); }
            else anim.speed = playSpeed;
        }
    }
}
