// Stand-in for the game's flow (RoR2.PreGameController, Run, RunReport, Stage, SceneDef, GameModeCatalog): the lobby,
// a run with its stages and clock, and the console commands that drive them (gamemode, host, transition_command,
// pregame_start_run).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneName => cachedName;
        public int stageOrder;
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public Run run;
    }

    public static class GameModeCatalog
    {
        /// <summary>
        /// Only ClassicRun is listed, unlike the game's catalog of several modes. Any other name
        /// gives -1, which Host turns into index 0.
        /// </summary>
        static readonly List<string> modes = new List<string> { "ClassicRun" };
        public static int FindGameModeIndex(string name) => modes.IndexOf(name);
        public static string GetGameModeName(int index) => index >= 0 && index < modes.Count ? modes[index] : null;
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance;
        public int gameModeIndex;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;

        GameObject display;
        BodyIndex displayed = BodyIndex.None;
        uint displayedSkin = uint.MaxValue;

        GameObject lobbyCamera;

        // The character select scene's camera looks at the survivor's stand.
        void Awake()
        {
            instance = this;
            lobbyCamera = new GameObject("LobbyCamera") { tag = "MainCamera" };
            lobbyCamera.AddComponent<Camera>();
            lobbyCamera.transform.position = new Vector3(0f, 1.5f, 0f);
            lobbyCamera.transform.LookAt(new Vector3(0f, 1f, 5f));
        }
        void OnDestroy() { if (instance == this) instance = null; if (display) Destroy(display); if (lobbyCamera) Destroy(lobbyCamera); }

        // Character select: the first local player's chosen survivor stands in the lobby, in the profile's skin.
        void Update()
        {
            if (NetworkUser.readOnlyLocalPlayersList.Count == 0) return;
            NetworkUser user = NetworkUser.readOnlyLocalPlayersList[0];
            BodyIndex body = user.bodyIndexPreference;
            UserProfile profile = user.GetUserProfile();
            uint skin = GameFlow.ChosenSkin(profile, body);
            if (body == displayed && skin == displayedSkin && display) return;
            if (body != displayed || !display)
            {
                if (display) Destroy(display);
                SurvivorDef survivor = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body));
                display = survivor && survivor.displayPrefab ? Instantiate(survivor.displayPrefab, new Vector3(0f, 0f, 5f), Quaternion.Euler(0f, 180f, 0f)) : null;
            }
            displayed = body;
            displayedSkin = skin;
            ModelSkinController skins = display ? display.GetComponentInChildren<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skin);
        }

        // Leaves the lobby and starts the run with every network user's choices.
        public void StartRun()
        {
            // Unlike the game, which changes scene over the network, this builds the Run object in
            // place and carries over only the difficulty. Each stage later reads the players'
            // bodies from their NetworkUser's body preference.
            GameObject go = new GameObject(GameModeCatalog.GetGameModeName(gameModeIndex) ?? "Run");
            Run run = go.AddComponent<Run>();
            run.selectedDifficulty = selectedDifficulty;
            Destroy(gameObject);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public int stagesPerRun = 5;   // charging the last stage's teleporter wins the run
        public float fixedTime;
        public ulong seed;
        public Xoroshiro128Plus runRNG;
        public bool isGameOverServer { get; private set; }

        void Awake()
        {
            instance = this;
            runRNG = new Xoroshiro128Plus(seed);
        }

        void Start()
        {
            onRunStartGlobal?.Invoke(this);
            GameFlow.BeginStage(this);
        }

        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; }

        void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        // Ends the stage (counts it cleared) and starts the next one.
        public void AdvanceStage()
        {
            stageClearCount++;
            GameFlow.BeginStage(this);
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef, run = this });
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;
        public SceneDef sceneDef;
        public float entryTime;

        void Awake() { instance = this; }
        void Start()
        {
            entryTime = Run.instance ? Run.instance.fixedTime : 0f;
            UserAchievementManager.UpdateAll();   // the achievements see the players' new bodies before the stage begins
            onStageStartGlobal?.Invoke(this);
            // Both events fire from Start with no server or client check, unlike the game, where
            // onServerStageBegin is raised only on the server.
            onServerStageBegin?.Invoke(this);
        }
        void OnDestroy() { if (instance == this) instance = null; }

        // A charged teleporter sends the run to the next stage; on the run's last stage it ends the run as a win.
        void FixedUpdate()
        {
            Run run = Run.instance;
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (!run || run.isGameOverServer || !teleporter || !teleporter.isCharged || !teleporter.transform.IsChildOf(transform)) return;
            // Unlike the game, where a charged teleporter waits for a player to use it, the stage
            // moves on as soon as charging ends. With stagesPerRun 5, a clear count of 3 advances
            // to stage5. At a count of 4, the count goes to 5 and the run ends with MainEnding.
            if (run.stageClearCount + 1 < run.stagesPerRun) { run.AdvanceStage(); return; }
            run.stageClearCount++;
            run.BeginGameOver(RoR2Content.GameEndings.MainEnding);
        }
    }

    // The console commands of the game flow and the plain world a stage stands on.
    internal static class GameFlow
    {
        static string pendingGameMode = "ClassicRun";

        internal static void RegisterCommands(Console console)
        {
            console.RegisterCommand("transition_command", a => { if (a.Count > 0) Console.instance.SubmitCmd(a.sender, a[0]); }, "Runs a command line.");
            console.RegisterCommand("gamemode", a => { if (a.Count > 0) pendingGameMode = a[0]; }, "Sets the game mode of the next lobby.");
            // Arguments are ignored, unlike the game's host command, which takes one. This only
            // makes a local lobby, and it does nothing while a lobby or run exists.
            console.RegisterCommand("host", a => Host(), "Hosts a lobby for the local players.");
            console.RegisterCommand("pregame_start_run", a => { if (PreGameController.instance) PreGameController.instance.StartRun(); }, "Starts the run from the lobby.");
            console.RegisterCommand("quit", a => Application.Quit(), "Quits the game.");
            // Stands in for the character select screen: the local players pick a survivor by its body name.
            console.RegisterCommand("select_survivor", a =>
            {
                BodyIndex body = a.Count > 0 ? BodyCatalog.FindBodyIndex(a[0]) : BodyIndex.None;
                if (SurvivorCatalog.GetSurvivorIndexFromBodyIndex(body) == SurvivorIndex.None) { Debug.Log("No survivor with the body " + (a.Count > 0 ? a[0] : "")); return; }
                foreach (NetworkUser user in NetworkUser.readOnlyLocalPlayersList) user.CmdSetBodyPreference(body);
            }, "Character select: select_survivor <BodyName>.");
        }

        internal static void Host()
        {
            if (PreGameController.instance || Run.instance) return;
            PreGameController lobby = new GameObject("PreGameController").AddComponent<PreGameController>();
            lobby.gameModeIndex = Math.Max(0, GameModeCatalog.FindGameModeIndex(pendingGameMode));
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.currentNetworkUser) continue;
                NetworkUser networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
                networkUser.SetLocalUser(user);
            }
        }

        // A stage: flat ground on the world layer, a teleporter, and every player (in the body's pod on the first stage).
        internal static void BeginStage(Run run)
        {
            // Unlike the game, which loads a scene for each stage, this destroys the previous
            // Stage object and builds one in code. With stageClearCount 0, the scene is named
            // stage1 with stageOrder 1, and only that first stage puts players in pods.
            if (Stage.instance) UnityEngine.Object.Destroy(Stage.instance.gameObject);
            SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.cachedName = "stage" + (run.stageClearCount + 1);
            scene.stageOrder = run.stageClearCount + 1;
            GameObject stageObject = new GameObject("Stage");
            Stage stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = scene;
            GameObject ground = new GameObject("Ground");
            ground.transform.SetParent(stageObject.transform, false);
            ground.layer = LayerIndex.world.intVal;
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(1000f, 1f, 1000f);
            GameObject teleporter = new GameObject("Teleporter");
            teleporter.transform.SetParent(stageObject.transform, false);
            teleporter.transform.position = new Vector3(0f, 0f, 60f);
            teleporter.AddComponent<TeleporterInteraction>();
            int slot = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                SpawnPlayer(run, user, new Vector3(slot++ * 3f, 0f, 0f), run.stageClearCount == 0);
        }

        static void SpawnPlayer(Run run, NetworkUser user, Vector3 foot, bool inPod)
        {
            if (!user.master)
            {
                GameObject masterObject = new GameObject("PlayerMaster");
                CharacterMaster newMaster = masterObject.AddComponent<CharacterMaster>();
                newMaster.teamIndex = TeamIndex.Player;
                newMaster.destroyOnBodyDeath = false;
                masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                user.master = newMaster;
            }
            CharacterMaster master = user.master;
            GameObject prefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference) ?? BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("CommandoBody"));
            master.bodyPrefab = prefab;
            CharacterBody old = master.GetBody();
            if (old) UnityEngine.Object.Destroy(old.gameObject);
            CharacterBody body = master.SpawnBody(foot, Quaternion.identity);
            if (!body) return;
            ApplyLoadout(body, user.GetUserProfile());
            if (inPod && body.preferredPodPrefab)
            {
                GameObject pod = UnityEngine.Object.Instantiate(body.preferredPodPrefab, foot, Quaternion.identity);
                VehicleSeat seat = pod.GetComponent<VehicleSeat>();
                if (seat) seat.AssignPassenger(body.gameObject);
            }
            if (!UnityEngine.Object.FindObjectOfType<UI.HUD>())
            {
                UI.HUD hud = new GameObject("HUD").AddComponent<UI.HUD>();
                hud.localUserViewer = user.localUser;
                hud.targetMaster = master;
            }
            CameraRigController rig = UnityEngine.Object.FindObjectOfType<CameraRigController>();
            if (!rig)
            {
                GameObject rigObject = new GameObject("CameraRig");
                rigObject.tag = "MainCamera";
                rig = rigObject.AddComponent<CameraRigController>();
                rig.sceneCam = rigObject.AddComponent<Camera>();
                rig.localUserViewer = user.localUser;
            }
            rig.target = body.gameObject;
            rig.transform.position = body.corePosition + new Vector3(0f, 3f, -8f);
            rig.transform.rotation = Quaternion.LookRotation(body.corePosition - rig.transform.position);
        }

        // The profile's chosen skin for a body, or the default one while the chosen skin is locked for the profile.
        internal static uint ChosenSkin(UserProfile profile, BodyIndex body)
        {
            uint skin = profile != null ? profile.loadout.bodyLoadoutManager.GetSkinIndex(body) : 0u;
            SkinDef[] skins = SkinCatalog.GetBodySkinDefs(body);
            return profile != null && skin < skins.Length && profile.HasUnlockable(skins[skin].unlockableDef) ? skin : 0u;
        }

        // The profile's skin and skill variants for this body (a locked variant falls back to the default).
        static void ApplyLoadout(CharacterBody body, UserProfile profile)
        {
            if (profile == null) return;
            Loadout.BodyLoadoutManager loadout = profile.loadout.bodyLoadoutManager;
            ModelSkinController skins = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)ChosenSkin(profile, body.bodyIndex));
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                Skills.SkillFamily family = slots[i].skillFamily;
                uint v = loadout.GetSkillVariant(body.bodyIndex, i);
                if (family && v > 0 && v < family.variants.Length && profile.HasUnlockable(family.variants[v].unlockableDef))
                    slots[i].SetBaseSkill(family.variants[v].skillDef);
            }
        }
    }
}
