// Stand-in for the game's masters and world objects: CharacterMaster (spawns and tracks its body),
// PlayerCharacterMasterController, BaseAI's host, DirectorCore with spawn cards and placement rules,
// VehicleSeat and the survivor pod, teleporter, pickup pickers, blueprint, camera rigs, TeleportHelper.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }

    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    public class GameEndingDef : ScriptableObject
    {
        public string endingTextToken;
        public bool isWin;
        public bool showCredits;
    }

    // A body's controller object: spawns the body from bodyPrefab and follows it.
    public class CharacterMaster : MonoBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instances.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool destroyOnBodyDeath = true;
        public bool isBoss;
        public uint money;
        public event Action<CharacterBody> onBodyStart;
        public event Action onBodyDeath;
        GameObject bodyInstanceObject;
        public bool lostBodyToDeath { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasBody => bodyInstanceObject;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // The body stands with its feet at `footPosition`.
        public CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            GameObject go = Instantiate(bodyPrefab, footPosition, rotation);
            CharacterBody body = go.GetComponent<CharacterBody>();
            if (body)
            {
                go.transform.position = footPosition + (go.transform.position - body.footPosition);
                body.masterObject = gameObject;
            }
            TeamComponent team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            NetworkServer.Spawn(go);
            bodyInstanceObject = go;
            lostBodyToDeath = false;
            if (body) onBodyStart?.Invoke(body);
            return body;
        }

        public void OnBodyDeath(CharacterBody body)
        {
            if (!body || body.gameObject != bodyInstanceObject) return;
            lostBodyToDeath = true;
            onBodyDeath?.Invoke();
            if (destroyOnBodyDeath && !playerCharacterMasterController) Destroy(gameObject, 2f);
        }

        public void TrueKill()
        {
            CharacterBody body = GetBody();
            if (body && body.healthComponent) body.healthComponent.Suicide();
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();

        public NetworkUser networkUser;
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;
        public bool isConnected => networkUser;

        void Awake() { master = GetComponent<CharacterMaster>(); }
        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }
    }

    // How and where a spawn card is placed. Only Direct placement is used here; the others place at position too.
    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3? position;
        public float minDistance, maxDistance;
        public bool preventOverhead;
        public Vector3 targetPosition => position ?? (spawnOnTarget ? spawnOnTarget.position : Vector3.zero);
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        public GameObject prefab;
        public bool sendOverNetwork = true;
        public HullClassification hullSize;
        public int directorCreditCost;

        public virtual SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            GameObject go = prefab ? Instantiate(prefab, position, rotation) : null;
            if (go) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go, spawnRequest = request, position = position, rotation = rotation, success = go };
        }
    }

    // A master prefab whose body is spawned at the placement.
    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;
        public bool forbiddenAsBoss;

        public override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            GameObject go = prefab ? Instantiate(prefab, position, rotation) : null;
            CharacterMaster master = go ? go.GetComponent<CharacterMaster>() : null;
            if (master)
            {
                if (request != null && request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value;
                NetworkServer.Spawn(go);
                master.SpawnBody(position, rotation);
            }
            return new SpawnResult { spawnedInstance = go, spawnRequest = request, position = position, rotation = rotation, success = master };
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        static DirectorCore _instance;
        public static DirectorCore instance
        {
            get
            {
                if (!_instance) _instance = new GameObject("DirectorCore").AddComponent<DirectorCore>();
                return _instance;
            }
        }
        void Awake() { if (!_instance) _instance = this; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            if (request == null || !request.spawnCard || request.placementRule == null) return null;
            Vector3 pos = request.placementRule.targetPosition;
            // The placement mode, minimum and maximum distance and rng are ignored and the spawn
            // always faces identity rotation, unlike the game's director, which for non-Direct
            // modes picks a spot from the stage's node graph.
            SpawnCard.SpawnResult result = request.spawnCard.DoSpawn(pos, Quaternion.identity, request);
            request.onSpawnedServer?.Invoke(result);
            return result.spawnedInstance;
        }
    }

    // A seat a body rides in (the survivor pod's): the passenger is held at seatPosition until ejected.
    public class VehicleSeat : MonoBehaviour
    {
        public Transform seatPosition;
        public Transform exitPosition;
        public bool disablePassengerMotor = true;
        public GameObject passengerBodyObject { get; private set; }
        public CharacterBody currentPassengerBody => passengerBodyObject ? passengerBodyObject.GetComponent<CharacterBody>() : null;
        public bool hasPassenger => passengerBodyObject;
        public event Action<GameObject> onPassengerEnter;
        public event Action<GameObject> onPassengerExit;

        public void AssignPassenger(GameObject bodyObject)
        {
            if (!bodyObject || passengerBodyObject) return;
            passengerBodyObject = bodyObject;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (body)
            {
                body.currentVehicleObject = gameObject;
                if (disablePassengerMotor && body.characterMotor) body.characterMotor.enabled = false;
            }
            Hold();
            onPassengerEnter?.Invoke(bodyObject);
        }

        public void EjectPassenger(GameObject bodyObject)
        {
            if (!passengerBodyObject || (bodyObject && bodyObject != passengerBodyObject)) return;
            GameObject passenger = passengerBodyObject;
            passengerBodyObject = null;
            CharacterBody body = passenger.GetComponent<CharacterBody>();
            if (body)
            {
                body.currentVehicleObject = null;
                Vector3 exit = exitPosition ? exitPosition.position : (seatPosition ? seatPosition.position : transform.position);
                TeleportHelper.TeleportBody(body, exit);
                if (body.characterMotor) { body.characterMotor.enabled = true; body.characterMotor.velocity = Vector3.zero; }
            }
            // As the game's seat does on exit, the passenger's body machine returns to its main state.
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(passenger, "Body");
            if (machine) machine.SetNextStateToMain();
            onPassengerExit?.Invoke(passenger);
        }
        public void EjectPassenger() => EjectPassenger(passengerBodyObject);

        void Hold()
        {
            if (!passengerBodyObject) return;
            Transform seat = seatPosition ? seatPosition : transform;
            passengerBodyObject.transform.position = seat.position;
            passengerBodyObject.transform.rotation = seat.rotation;
        }
        void FixedUpdate() { Hold(); }
        void LateUpdate() { Hold(); }
    }

    // The survivor pod: holds its passenger; after `releaseDelay` seconds it opens (the model's "Door" child
    // goes inactive, as the game's release state blows the door off) and lets the passenger out.
    public class SurvivorPodController : MonoBehaviour
    {
        public VehicleSeat vehicleSeat;
        public float releaseDelay = 3f;
        public float age;
        public bool released;
        void Awake() { if (!vehicleSeat) vehicleSeat = GetComponent<VehicleSeat>(); }
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (released || age < releaseDelay) return;
            released = true;
            ModelLocator ml = GetComponent<ModelLocator>();
            ChildLocator cl = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ChildLocator>() : GetComponent<ChildLocator>();
            Transform door = cl ? cl.FindChild("Door") : null;
            if (door) door.gameObject.SetActive(false);
            if (vehicleSeat && vehicleSeat.hasPassenger) vehicleSeat.EjectPassenger();
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }
        public static TeleporterInteraction instance { get; private set; }
        public ActivationState activationState;
        public float chargeDuration = 90f;
        public float chargeFraction;
        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging || activationState == ActivationState.IdleToCharging;
        public bool isCharged => activationState >= ActivationState.Charged;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        public void StartCharge() { if (isIdle) activationState = ActivationState.Charging; }
        void FixedUpdate()
        {
            if (!isCharging) return;
            // Charge rises with time alone in this stub, whereas the game's teleporter only
            // charges while living players stand inside its zone.
            chargeFraction = Mathf.Min(1f, chargeFraction + Time.fixedDeltaTime / Mathf.Max(0.01f, chargeDuration));
            if (chargeFraction >= 1f) activationState = ActivationState.Charged;
        }
    }

    // A pending item choice (command cube, scrapper); available while the choice is open.
    public class PickupPickerController : MonoBehaviour
    {
        public bool available = true;
        public GameObject panelPrefab;
        public float cutoffDistance = 10f;
    }

    // The placement preview some skills show.
    public class BlueprintController : MonoBehaviour
    {
        public bool ok;
        public Transform rotationTransform;
        public void PushState(Vector3 position, Quaternion rotation, bool ok)
        {
            this.ok = ok;
            transform.position = position;
            if (rotationTransform) rotationTransform.rotation = rotation;
            else transform.rotation = rotation;
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = list.AsReadOnly();
        public Camera sceneCam;
        public GameObject target;
        public LocalUser localUserViewer;
        void OnEnable() { list.Add(this); }
        void OnDisable() { list.Remove(this); }
    }

    public static class TeleportHelper
    {
        // Moves a body so its feet stand at targetFootPosition.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            Vector3 offset = body.transform.position - body.footPosition;
            TeleportGameObject(body.gameObject, targetFootPosition + offset);
        }
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            // Only the transform moves here, while the game's helper also repositions the body's
            // character motor so that its physics does not pull it back.
            gameObject.transform.position = newPosition;
        }
    }
}
