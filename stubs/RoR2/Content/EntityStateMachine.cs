// Stand-in for the game's state machine component (RoR2.EntityStateMachine): holds one EntityState, switches to the
// next one at the fixed step (OnExit then OnEnter), honours interrupt priorities, knows its initial and main state.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        [System.NonSerialized] public EntityState nextState;
        [field: System.NonSerialized] public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        void Awake()
        {
            state = new Uninitialized { outer = this };
        }

        void Start()
        {
            if (nextState == null && state is Uninitialized)
                SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType != null ? initialStateType : mainStateType) ?? new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update()
        {
            state?.Update();
        }

        void OnDestroy()
        {
            EntityState last = state;
            state = null;
            last?.OnExit();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType) ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public bool IsInInitialState() => state != null && state.GetType() == initialStateType.stateType;

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            EntityState old = state;
            old?.ModifyNextState(newState);
            old?.OnExit();
            state = newState;
            newState.OnEnter();
        }
    }

    // Replication of states is not rebuilt (one copy of everything): the networker only lists its machines.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
