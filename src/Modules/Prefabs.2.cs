/*
 * Builds the character's prefabs once at load: the survivor body cloned from the stock Commando
 * body, its character-select display, a vending machine prop, two can pickups and a spawn pod.
 * Init runs the builders in a fixed order, and CreatePod must come after CreateBody because it
 * assigns the pod to the body prefab. Each builder prefers a model from ModelSwap.bundle and falls
 * back to primitives or the stock visuals when the bundle or asset is missing. The results are
 * kept in public static fields for other code to spawn. machineSpawnLift records where the chosen
 * machine visual's origin sits relative to its base.
 */
using System.Collections.Generic;
using PepsimanMod.Components;
using PepsimanMod.SkillStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    public static class Prefabs
    {
        public static GameObject bodyPrefab;
        public static GameObject displayPrefab;
        public static GameObject machinePrefab;
        public static GameObject healthCanPrefab;
        public static GameObject barrierCanPrefab;
        public static GameObject podPrefab;
        public static float machineSpawnLift = 1f;

        internal static List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static List<SurvivorDef> survivorDefinitions = new List<SurvivorDef>();

        public static void Init()
        {
            // CreatePod writes into bodyPrefab, so the body has to exist first.
            CreateBody();
            CreateDisplay();
            CreateProps();
            CreatePod();
        }

        static void CreatePod()
        {
            var original = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
            // Without the stock pod, the body's pod prefab is left as cloned.
            if (!original)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] SurvivorPod prefab not found, keeping the default pod");
                return;
            }
            podPrefab = PrefabAPI.InstantiateClone(original, "PepsiMachinePod");
            var modelTransform = podPrefab.GetComponent<ModelLocator>().modelTransform;

            // Strip the whole stock pod, keeping only particles, trails and lines for atmosphere.
            int removed = 0;
            // The true argument includes inactive children, so hidden parts are stripped too.
            foreach (var r in modelTransform.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Object.DestroyImmediate(r);
                removed++;
            }
            foreach (var a in modelTransform.GetComponentsInChildren<AnimateShaderAlpha>(true))
                Object.DestroyImmediate(a);

            // A dedicated pod model is used as is; a stand-in machine model is scaled up.
            var model = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachinePodModel") : null;
            // tilted records whether the dedicated pod model loaded. It picks the textures,
            // whether the visual is scaled and the value passed to PepsiPodVisual.
            bool tilted = model;
            if (!tilted) model = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
            if (model)
            {
                var podVisual = Object.Instantiate(model, modelTransform);
                podVisual.name = "PepsiPodVisual";
                podVisual.transform.localPosition = Vector3.zero;
                podVisual.transform.localRotation = Quaternion.identity;
                if (!tilted) podVisual.transform.localScale = Vector3.one * 1.9f;
                var tex = ModelSwap.bundle.LoadAsset<Texture2D>(tilted ? "texPepsiMachinePodAlbedo" : "texPepsiMachineAlbedo");
                var nrm = ModelSwap.bundle.LoadAsset<Texture2D>(tilted ? "texPepsiMachinePodNormal" : "texPepsiMachineNormal");
                var mat = Art.MakeTexturedMaterial(tex, nrm, Art.Shine.Default);
                // One material built from the chosen textures is shared by every renderer,
                // inactive ones included.
                foreach (var r in podVisual.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;

                var spin = modelTransform.gameObject.AddComponent<PepsiPodVisual>();
                spin.Setup(podVisual.transform, tilted ? 1.25f : 1.1f);
            }

            PepsimanPlugin.Log.LogInfo("[Pepsiman] spawn pod built (" + (tilted ? "dedicated model" : model ? "stand-in machine" : "no model") + ", " + removed + " pod meshes removed)");
            // Assigned even when no model loaded, in which case the pod shows only its kept
            // particles, trails and lines.
            bodyPrefab.GetComponent<CharacterBody>().preferredPodPrefab = podPrefab;
        }

        static void CreateBody()
        {
            // The clone keeps Commando's components; the assignments below replace its identity,
            // colour and stats.
            bodyPrefab = PrefabAPI.InstantiateClone(
                RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                "PepsimanBody");
            var body = bodyPrefab.GetComponent<CharacterBody>();
            body.name = "PepsimanBody";
            body.baseNameToken = "PEPSIMAN_BODY_NAME";
            body.subtitleNameToken = "PEPSIMAN_BODY_SUBTITLE";
            body.bodyColor = StaticValues.pepsiBlue;
            // Adds sprinting in any direction on top of the flags inherited from Commando.
            body.bodyFlags |= CharacterBody.BodyFlags.SprintAnyDirection;

            body.baseMaxHealth = 150f;
            body.levelMaxHealth = 45f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseArmor = 10f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseMoveSpeed = 7f;
            body.sprintingSpeedMultiplier = 1.6f;
            body.baseJumpPower = 16f;
            body.baseJumpCount = 1;
            body.baseAttackSpeed = 1f;

            bodyPrefab.AddComponent<FizzTracker>();
            ModelSwap.Apply(bodyPrefab);

            // Placeholder portrait until art exists.
            var icon = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<Texture2D>("texPepsimanPortrait") : null;
            // The portrait is set only when the bundle exists and holds the texture; otherwise the
            // icon from the cloned body stays.
            if (icon)
                body.portraitIcon = icon;
            else
                PepsimanPlugin.Log.LogInfo("[Pepsiman] no portrait in the bundle yet; character select keeps the placeholder icon");

            bodyPrefabs.Add(bodyPrefab);
        }

        static void CreateDisplay()
        {
            // Keep the stock CommandoDisplay's own NetworkIdentity and add one only if it is missing.
            displayPrefab = PrefabAPI.InstantiateClone(
                RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),
                "PepsimanDisplay", false);
            if (!displayPrefab.GetComponent<NetworkIdentity>())
                displayPrefab.AddComponent<NetworkIdentity>();
            ModelSwap.ApplyDisplay(displayPrefab);
        }

        static void CreateProps()
        {
            machinePrefab = BuildMachine();
            healthCanPrefab = BuildCan("PepsiHealthCan", StaticValues.pepsiRed, false);
            barrierCanPrefab = BuildCan("PepsiBarrierCan", StaticValues.pepsiBlue, true);
        }

        /// <summary>
        /// Makes a purely visual primitive. Its collider is destroyed, it is placed in the parent's
        /// local space, and it gets a flat-colour material.
        /// </summary>
        static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale, Color color, PrimitiveType type = PrimitiveType.Cube)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = Art.MakeMaterial(color);
            return go;
        }

        static GameObject BuildMachine()
        {
            var root = new GameObject("PepsiMachineProp");
            // The NetworkIdentity is added before the clone below registers the prop as a network
            // prefab.
            root.AddComponent<NetworkIdentity>();
            // isTrigger stays at its default, so this box is a solid collider; it is sized to
            // whichever visual is chosen below.
            var trigger = root.AddComponent<BoxCollider>();

            var model = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
            if (model)
            {
                var visual = Object.Instantiate(model, root.transform);
                visual.name = "Visual";
                visual.transform.localPosition = Vector3.zero;
                var mat = Art.MakeTexturedMaterial(
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineAlbedo"),
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineNormal"),
                    Art.Shine.Default);
                foreach (var r in visual.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
                // A center at half the 1.8 height puts the box's bottom on the origin, where the
                // model's base sits.
                trigger.center = new Vector3(0f, 0.9f, 0f);
                trigger.size = new Vector3(0.9f, 1.8f, 0.78f);
                machineSpawnLift = 0f; // the model's base is at its own origin
            }
            else
            {
                // Stand-in box vendor with a red stripe and a panel.
                var placeholder = new GameObject("Visual").transform;
                placeholder.SetParent(root.transform, false);
                Box(placeholder, "Body", new Vector3(0f, 0f, 0f), new Vector3(1.5f, 2.3f, 1f), StaticValues.pepsiBlue, PrimitiveType.Cube);
                Box(placeholder, "Stripe", new Vector3(0f, 0.5f, 0.02f), new Vector3(1.55f, 0.45f, 1.02f), StaticValues.pepsiRed, PrimitiveType.Cube);
                Box(placeholder, "Window", new Vector3(0f, 0.1f, 0.52f), new Vector3(1f, 0.9f, 0.05f), Color.white);
                // Matches the Body cube, which is centred on the origin just like the collider.
                trigger.size = new Vector3(1.5f, 2.3f, 1f);
                machineSpawnLift = 1f; // the stand-in's origin is its middle
            }
            root.layer = RoR2.LayerIndex.world.intVal;
            root.AddComponent<PepsiMachineDrop>();
            root.AddComponent<DestroyOnTimer>().duration = 6.85f;

            // The clone becomes the registered network prefab, and the temporary scene root is
            // then destroyed.
            var prefab = PrefabAPI.InstantiateClone(root, "PepsiMachineProp", true);
            Object.Destroy(root);
            return prefab;
        }

        static GameObject BuildCan(string name, Color color, bool barrier)
        {
            var root = new GameObject(name);
            root.AddComponent<NetworkIdentity>();

            // Health and barrier cans load different models and albedo textures; no normal map is
            // used.
            var visualModel = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>(barrier ? "PepsiCanBarrierModel" : "PepsiCanHealthModel") : null;
            if (visualModel)
            {
                var visual = Object.Instantiate(visualModel, root.transform);
                visual.name = "Visual";
                // Scaled by 1.7 and lowered 0.45 relative to the root that holds the trigger.
                visual.transform.localScale = Vector3.one * 1.7f;
                visual.transform.localPosition = new Vector3(0f, -0.45f, 0f);
                var mat = Art.MakeTexturedMaterial(
                    ModelSwap.bundle.LoadAsset<Texture2D>(barrier ? "texPepsiCanBarrierAlbedo" : "texPepsiCanHealthAlbedo"),
                    null, Art.Shine.Default);
                foreach (var r in visual.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
            }
            else
            {
                // Stand-in cylinder can until the art loads.
                Box(root.transform, "Can", Vector3.zero, new Vector3(0.45f, 0.6f, 0.45f), color, PrimitiveType.Cylinder);
                // Both cylinders are centred on the root; the slightly wider, shorter band shows
                // as a white ring round the can.
                Box(root.transform, "Band", Vector3.zero, new Vector3(0.47f, 0.18f, 0.47f), Color.white, PrimitiveType.Cylinder);
            }

            var trigger = root.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            // A 1.6 radius makes the pickup zone much wider than the visible can.
            trigger.radius = 1.6f;
            var rb = root.AddComponent<Rigidbody>();
            // Unity reports trigger contacts only when a Rigidbody is involved; kinematic with no
            // gravity keeps the can where it spawns.
            rb.isKinematic = true;
            rb.useGravity = false;

            root.layer = RoR2.LayerIndex.pickups.intVal;
            // The flag tells PepsiPickup which kind of can this is.
            root.AddComponent<PepsiPickup>().barrier = barrier;
            root.AddComponent<PepsiSpin>();
            root.AddComponent<DestroyOnTimer>().duration = StaticValues.canLifetime; // outlives the machine

            // Same clone-and-destroy step as BuildMachine, registered under the can's own name.
            var prefab = PrefabAPI.InstantiateClone(root, name, true);
            Object.Destroy(root);
            return prefab;
        }
    }
}
