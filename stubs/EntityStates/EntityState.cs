// Stand-in for the game's entity states (EntityStates.EntityState, BaseState, BaseSkillState...): one state of an
// EntityStateMachine, with its age, the body's common components, aim and stat helpers. Members public (publicized game).
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    // A state type kept by name and by Type (the name alone may not resolve for assemblies loaded from a file).
    [Serializable]
    public struct SerializableEntityStateType
    {
        public string _typeName;
        [NonSerialized] private Type _type;

        public SerializableEntityStateType(Type stateType) { _type = null; _typeName = ""; this.stateType = stateType; }
        public SerializableEntityStateType(string typeName) { _type = null; _typeName = typeName ?? ""; }

        public string typeName => _typeName;

        public Type stateType
        {
            get
            {
                if (_type != null || string.IsNullOrEmpty(_typeName)) return _type;
                Type t = Type.GetType(_typeName) ?? EntityStateCatalog.FindStateType(_typeName);
                return t != null && typeof(EntityState).IsAssignableFrom(t) ? t : null;
            }
            set
            {
                _type = value != null && typeof(EntityState).IsAssignableFrom(value) ? value : null;
                _typeName = _type != null ? _type.AssemblyQualifiedName : "";
            }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        // One process: the local player is host, server and client, so every state has authority.
        public bool isAuthority => outer;

        private CharacterBody _body; private CharacterMotor _motor; private CharacterDirection _direction;
        private InputBankTest _input; private SkillLocator _skills; private HealthComponent _health;
        private ModelLocator _model; private TeamComponent _team; private Rigidbody _rigidbody;

        private T Get<T>(ref T cache) where T : Component
        {
            if (!cache && outer) cache = outer.GetComponent<T>();
            return cache;
        }
        public CharacterBody characterBody => Get(ref _body);
        public CharacterMotor characterMotor => Get(ref _motor);
        public CharacterDirection characterDirection => Get(ref _direction);
        public InputBankTest inputBank => Get(ref _input);
        public SkillLocator skillLocator => Get(ref _skills);
        public HealthComponent healthComponent => Get(ref _health);
        public ModelLocator modelLocator => Get(ref _model);
        public TeamComponent teamComponent => Get(ref _team);
        public Rigidbody rigidbody => Get(ref _rigidbody);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    // The state a machine holds before its first real state.
    public class Uninitialized : EntityState { }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public float damageStat;
        public float critStat;
        public float moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        public Ray GetAimRay()
        {
            InputBankTest input = inputBank;
            if (input) return new Ray(input.aimOrigin, input.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        // Turns the body toward the aim (flat); snap turns it at once.
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            // The duration argument is ignored here. The game's StartAimMode passes it to the
            // body's aim timer, which keeps the body aiming for that long.
            CharacterDirection direction = characterDirection;
            if (!direction) return;
            Vector3 aim = GetAimRay().direction;
            aim.y = 0f;
            if (aim.sqrMagnitude < 1e-6f) return;
            aim = aim.normalized;
            direction.moveVector = aim;
            if (snap) direction.forward = aim;
        }

        public bool RollCrit() => characterBody && characterBody.RollCrit();

        public TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
    }

    public interface ISkillState
    {
        GenericSkill activatorSkillSlot { get; set; }
    }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}
