// Stand-in for the game's movement components: CharacterMotor (moves its body by velocity each physics step,
// steering toward moveDirection, gravity, ground on the world layer), CharacterDirection (facing),
// InputBankTest (the player's input) and RigidbodyMotor (flyers).
using System.Collections.Generic;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        static readonly List<CharacterMotor> active = new List<CharacterMotor>();
        static bool hooked;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool isFlying;
        public bool useGravity = true;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public float capsuleHeight = 1.82f;
        public float capsuleRadius = 0.5f;
        // The capsule's centre above the body's position: the capsule's bottom stands on the ground.
        internal float capsuleCenterY;
        public KinematicCharacterMotor Motor { get; private set; }
        public CharacterBody body { get; private set; }
        bool grounded;
        public bool isGrounded => grounded;
        public bool netIsGrounded => grounded;
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public float acceleration => body ? body.acceleration : 80f;

        public event System.Action<HitGroundInfo> onHitGroundServer;
        public struct HitGroundInfo { public Vector3 velocity; public Vector3 position; public bool isValidForEffect; }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            if (capsule) { capsuleHeight = capsule.height; capsuleRadius = capsule.radius; capsuleCenterY = capsule.center.y; }
        }

        void OnEnable()
        {
            if (!hooked) { hooked = true; StandIn.Engine.physicsStep += StepAll; }
            active.Add(this);
        }
        void OnDisable() { active.Remove(this); }

        static void StepAll()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (i >= active.Count) continue;
                CharacterMotor m = active[i];
                if (m && m.isActiveAndEnabled) m.Step(dt);
            }
        }

        // One physics step: steer, gravity, move, then find the ground below.
        void Step(float dt)
        {
            if (Motor && Motor.mustUngroundTime > 0f) { Motor.mustUngroundTime -= dt; grounded = false; }
            Vector3 target = moveDirection * walkSpeed;
            float accel = acceleration * (grounded || isFlying ? 1f : (disableAirControlUntilCollision ? 0f : airControl));
            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, accel * dt);
            }
            else
            {
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                target.y = 0f;
                flat = Vector3.MoveTowards(flat, target, accel * dt);
                velocity.x = flat.x; velocity.z = flat.z;
                if (useGravity && !grounded) velocity += Physics.gravity * dt;
            }

            // The new position is written straight to the transform, with no collision test other
            // than the ground ray below. Bodies therefore pass through walls and ceilings here,
            // unlike the game, where KinematicCharacterMotor resolves collisions.
            Vector3 pos = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;

            bool wasGrounded = grounded;
            grounded = false;
            if (!isFlying && velocity.y <= 0f && !(Motor && Motor.MustUnground))
            {
                float half = capsuleHeight * 0.5f;
                Vector3 origin = new Vector3(pos.x, pos.y + capsuleCenterY + half, pos.z);
                float reach = capsuleHeight + (wasGrounded ? 0.5f : 0.05f);
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    pos.y = hit.point.y + half - capsuleCenterY;
                    if (!wasGrounded)
                    {
                        onHitGroundServer?.Invoke(new HitGroundInfo { velocity = velocity, position = pos, isValidForEffect = true });
                        jumpCount = 0;
                    }
                    velocity.y = 0f;
                    grounded = true;
                    disableAirControlUntilCollision = false;
                }
            }
            transform.position = pos;
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (grounded && dv.y < 6f && !alwaysApply) dv.y = 0f;
            if (dv.y > 0f) { Motor?.ForceUnground(); grounded = false; }
            velocity += dv;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        // The game's jump: horizontal from the steering, vertical from the body's jump power.
        public void Jump(float horizontalMultiplier, float verticalMultiplier, bool vault = false)
        {
            float speed = body ? body.moveSpeed : 7f;
            float power = body ? body.jumpPower : 15f;
            Vector3 h = moveDirection * speed * horizontalMultiplier;
            velocity = new Vector3(h.x, Mathf.Max(velocity.y, power * verticalMultiplier), h.z);
            if (vault) velocity = moveDirection * speed * horizontalMultiplier + Vector3.up * power * verticalMultiplier;
            Motor?.ForceUnground();
            grounded = false;
            jumpCount++;
        }

        public void ForceUnground() { Motor?.ForceUnground(); grounded = false; }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        void Start() { if (targetTransform) yaw = targetTransform.eulerAngles.y; else yaw = transform.eulerAngles.y; }

        void Update()
        {
            Vector3 v = new Vector3(moveVector.x, 0f, moveVector.z);
            if (v.sqrMagnitude > 1e-6f)
            {
                float target = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, target, turnSpeed * Time.deltaTime);
            }
            Apply();
        }

        void Apply()
        {
            Quaternion r = Quaternion.Euler(0f, yaw, 0f);
            if (targetTransform) targetTransform.rotation = r;
        }
    }

    // The input a player (or the host program) feeds the body.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping;
        public Vector3 moveVector;
        Vector3 _aimDirection = Vector3.forward;
        public Vector3 aimDirection
        {
            get => _aimDirection;
            set { if (value.sqrMagnitude > 1e-8f) _aimDirection = value.normalized; }
        }
        CharacterBody body;
        public Vector3 aimOrigin => body ? body.aimOrigin : transform.position;

        void Awake() { body = GetComponent<CharacterBody>(); _aimDirection = transform.forward; }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
        public bool CheckAnyButtonDown() => skill1.down || skill2.down || skill3.down || skill4.down || jump.down || sprint.down;
    }

    // Moves a flyer's Rigidbody toward its move vector every physics step unless disabled.
    public class RigidbodyMotor : MonoBehaviour
    {
        public Rigidbody rigid;
        public Vector3 moveVector;
        /// <summary>
        /// Stored but never read. In the game, RigidbodyMotor uses it to deal impact damage to the
        /// body when it collides hard, which never happens with this stub.
        /// </summary>
        public bool canTakeImpactDamage;
        CharacterBody body;

        void Awake()
        {
            if (!rigid) rigid = GetComponent<Rigidbody>();
            body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (!rigid) return;
            float speed = body ? body.moveSpeed : 7f;
            rigid.velocity = Vector3.MoveTowards(rigid.velocity, moveVector * speed, (body ? body.acceleration : 20f) * Time.fixedDeltaTime);
        }
    }
}
