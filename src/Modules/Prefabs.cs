using BepInEx;
using PepsimanMod.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using Rewired;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PepsimanMod.Modules {
	// Every prefab the mod owns, built once at boot: the character body, the
	// display used by character select, the spawn pod and the props of the kit
	// (vending machine, can pickups).
	public static class Prefabs {
		public static GameObject bodyPrefab;
		public static GameObject displayPrefab;
		public static GameObject machinePrefab;
		public static GameObject healthCanPrefab;
		public static GameObject barrierCanPrefab;
		public static GameObject podPrefab;

		public static float machineSpawnLift = 1f;

		/// <summary>
		/// CreateBody must run before CreatePod, which writes the pod into bodyPrefab's
		/// CharacterBody; Scepter.BuildPrefabs clones machinePrefab, so it has to run after this.
		/// </summary>
		public static void Init() {
			CreateBody();
			CreateDisplay();
			CreateProps();
			CreatePod();
		}

		// The spawn pod is a clone of the game's survivor pod with its meshes
		// stripped (particles, trails and lines are kept) and the machine hung off
		// the pod's model.
		private static void CreatePod() {
			GameObject original = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod");
			if (!original) {
				PepsimanPlugin.Log.LogWarning("[Pepsiman] SurvivorPod prefab not found, keeping the default pod");
				return;
			}

			podPrefab = PrefabAPI.InstantiateClone(original, "PepsiMachinePod");
			// Relies on the cloned pod having a ModelLocator with a model transform.
			Transform model = podPrefab.GetComponent<ModelLocator>().modelTransform;

			int removed = 0;
			// The inactive children are included, so hidden meshes go as well.
			foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
				if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) {
					continue;
				}
				Object.DestroyImmediate(renderer);
				removed++;
			}
			// Every fade component on the model goes too, inactive ones included.
			foreach (AnimateShaderAlpha fade in model.GetComponentsInChildren<AnimateShaderAlpha>(true)) {
				Object.DestroyImmediate(fade);
			}

			// The dedicated pod model when the bundle has it, the plain machine
			// model otherwise.
			GameObject podMesh = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachinePodModel") : null;
			// Unity's bool conversion: true only when the pod model loaded.
			bool dedicated = podMesh;
			if (!dedicated) {
				podMesh = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
			}
			if (podMesh) {
				GameObject visual = Object.Instantiate(podMesh, model);
				visual.name = "PepsiPodVisual";
				visual.transform.localPosition = Vector3.zero;
				visual.transform.localRotation = Quaternion.identity;
				if (!dedicated) {
					// The plain machine model is scaled up to fit the pod.
					visual.transform.localScale = Vector3.one * 1.9f;
				}
				// ModelSwap.bundle exists here, since podMesh can only have been loaded from it.
				Texture2D facelift = ModelSwap.bundle.LoadAsset<Texture2D>(dedicated ? "texPepsiMachinePodAlbedo" : "texPepsiMachineAlbedo");
				Texture2D faceliftNormal = ModelSwap.bundle.LoadAsset<Texture2D>(dedicated ? "texPepsiMachinePodNormal" : "texPepsiMachineNormal");
				Material skin = Art.MakeTexturedMaterial(facelift, faceliftNormal, Art.Shine.Default);
				// The clean variant goes on the PodBodyClean renderer when the bundle
				// has it; every other renderer gets the main skin.
				Texture2D cleanAlbedo = dedicated ? ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachinePodCleanAlbedo") : null;
				// Asked for only with the dedicated model; cleanNormal may be null while
				// cleanAlbedo exists.
				Texture2D cleanNormal = dedicated ? ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachinePodCleanNormal") : null;
				Material cleanSkin = cleanAlbedo ? Art.MakeTexturedMaterial(cleanAlbedo, cleanNormal, Art.Shine.Default) : null;
				foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) {
					// Without a clean albedo cleanSkin is null and every renderer, PodBodyClean
					// included, gets the main skin.
					renderer.sharedMaterial = cleanSkin && renderer.name == "PodBodyClean" ? cleanSkin : skin;
				}
				model.gameObject.AddComponent<PepsiPodVisual>().Setup(visual.transform,
					dedicated ? 1.25f : 1.1f, skin, cleanSkin);
			}
			PepsimanPlugin.Log.LogInfo($"[Pepsiman] spawn pod built ({(dedicated ? "dedicated model" : podMesh ? "stand-in machine" : "no model")}, {removed} pod meshes removed)");

			// Reached only when the pod clone was built; if the SurvivorPod load fails the body
			// keeps the pod inherited from the Commando clone and podPrefab stays null.
			bodyPrefab.GetComponent<CharacterBody>().preferredPodPrefab = podPrefab;
		}

		private static void CreateBody() {
			GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
			bodyPrefab = PrefabAPI.InstantiateClone(source, "PepsimanBody");

			CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
			body.name = "PepsimanBody";
			body.baseNameToken = "PEPSIMAN_BODY_NAME";
			body.subtitleNameToken = "PEPSIMAN_BODY_SUBTITLE";
			body.bodyColor = StaticValues.pepsiBlue;
			// Sprints in any direction.
			body.bodyFlags |= CharacterBody.BodyFlags.SprintAnyDirection;
			// Per level beyond the first, the level values are added: at level 10 health is 150 +
			// 45 × 9 = 555 and damage 12 + 2.4 × 9 = 33.6. Sprint speed is 7 × 1.6 = 11.2.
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

			// Character select icon: with no portrait in the bundle the Commando's
			// icon stays.
			Texture2D portrait = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<Texture2D>("texPepsimanPortrait") : null;
			if (portrait) {
				body.portraitIcon = portrait;
			} else {
				PepsimanPlugin.Log.LogInfo("[Pepsiman] no portrait in the bundle yet; character select keeps the placeholder icon");
			}

			bodyPrefabs.Add(bodyPrefab);
		}

		// The display shown in character select, cloned from the Commando's.
		private static void CreateDisplay() {
			displayPrefab = PrefabAPI.InstantiateClone(
				LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"), "PepsimanDisplay", false);
			// Given a NetworkIdentity when the clone has none.
			if (!displayPrefab.GetComponent<NetworkIdentity>()) {
				displayPrefab.AddComponent<NetworkIdentity>();
			}
			ModelSwap.ApplyDisplay(displayPrefab);
		}

		private static void CreateProps() {
			machinePrefab = BuildMachine();
			healthCanPrefab = BuildCan("PepsiHealthCan", StaticValues.pepsiRed, false);
			barrierCanPrefab = BuildCan("PepsiBarrierCan", StaticValues.pepsiBlue, true);
		}

		// The vending machine: the bundle's model when there is one, otherwise a
		// blue box with a red stripe and a window. It sits on the world layer, drops
		// through its component and expires after a fixed time.
		private static GameObject BuildMachine() {
			GameObject root = new GameObject("PepsiMachineProp");
			root.AddComponent<NetworkIdentity>();
			BoxCollider box = root.AddComponent<BoxCollider>();
			GameObject asset = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
			if (asset) {
				// The imported machine model replaces the stand-in box: its own
				// meshes with the textured skin, and a collider fitted to it. The
				// model's pivot sits at its base, so it needs no spawn lift.
				GameObject visual = Object.Instantiate(asset, root.transform);
				visual.name = "Visual";
				visual.transform.localPosition = Vector3.zero;
				Material facelift = Art.MakeTexturedMaterial(
					ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineAlbedo"),
					ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineNormal"), Art.Shine.Default);
				foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) {
					renderer.sharedMaterial = facelift;
				}
				// The collider is 1.8 tall and centred at 0.9, so its bottom sits on the root's
				// pivot, matching the model.
				box.center = new Vector3(0, 0.9f, 0);
				box.size = new Vector3(0.9f, 1.8f, 0.78f);
				machineSpawnLift = 0f;
			} else {
				Transform visual = new GameObject("Visual").transform;
				visual.SetParent(root.transform, false);
				Box(visual, "Body", new Vector3(0, 0f, 0), new Vector3(1.5f, 2.3f, 1f), StaticValues.pepsiBlue);
				Box(visual, "Stripe", new Vector3(0, 0.5f, 0.02f), new Vector3(1.55f, 0.45f, 1.02f), StaticValues.pepsiRed);
				Box(visual, "Window", new Vector3(0, 0.1f, 0.52f), new Vector3(1f, 0.9f, 0.05f), Color.white);
				// Matches the Body cube, centred on the root.
				box.size = new Vector3(1.5f, 2.3f, 1f);
				machineSpawnLift = 1f;
			}
			root.layer = LayerIndex.world.intVal;

			root.AddComponent<PepsiMachineDrop>();
			DestroyOnTimer expiry = root.AddComponent<DestroyOnTimer>();
			// The prop removes itself 6.85 seconds after it is spawned.
			expiry.duration = 6.85f;

			// Cloned as a networked prefab; the template is destroyed.
			GameObject machine = PrefabAPI.InstantiateClone(root, "PepsiMachineProp", true);
			// Only the networked clone is kept; the template was built just to be copied.
			Object.Destroy(root);
			return machine;
		}

		// The cans: the bundle's model when there is one, otherwise a coloured
		// cylinder with a white band.
		private static GameObject BuildCan(string name, Color color, bool barrier) {
			GameObject root = new GameObject(name);
			root.AddComponent<NetworkIdentity>();

			GameObject asset = ModelSwap.bundle
				? ModelSwap.bundle.LoadAsset<GameObject>(barrier ? "PepsiCanBarrierModel" : "PepsiCanHealthModel")
				: null;
			if (asset) {
				// The imported can model replaces the stand-in with its own skin.
				GameObject visual = Object.Instantiate(asset, root.transform);
				visual.name = "Visual";
				visual.transform.localScale = Vector3.one * 1.7f;
				visual.transform.localPosition = new Vector3(0, -0.45f, 0);
				Material skin = Art.MakeTexturedMaterial(
					ModelSwap.bundle.LoadAsset<Texture2D>(barrier ? "texPepsiCanBarrierAlbedo" : "texPepsiCanHealthAlbedo"), null, Art.Shine.Default);
				foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) {
					renderer.sharedMaterial = skin;
				}
			} else {
				// Unity's cylinder is 2 units tall, so a y scale of 0.6 gives a 1.2-unit can. The
				// band is 0.02 wider so it shows around it.
				Box(root.transform, "Can", Vector3.zero, new Vector3(0.45f, 0.6f, 0.45f), color, PrimitiveType.Cylinder);
				Box(root.transform, "Band", Vector3.zero, new Vector3(0.47f, 0.18f, 0.47f), Color.white, PrimitiveType.Cylinder);
			}
			// A wide trigger sphere around the can for the pickup.
			SphereCollider trigger = root.AddComponent<SphereCollider>();
			trigger.isTrigger = true;
			// Radius 1.6, well beyond the can itself.
			trigger.radius = 1.6f;
			// Kinematic rigidbodies give the trigger stay/exit messages.
			Rigidbody body = root.AddComponent<Rigidbody>();
			// Kinematic without gravity keeps the can in place.
			body.isKinematic = true;
			body.useGravity = false;
			// The pickups layer.
			root.layer = LayerIndex.pickups.intVal;

			PepsiPickup pickup = root.AddComponent<PepsiPickup>();
			pickup.barrier = barrier;
			root.AddComponent<PepsiSpin>();
			DestroyOnTimer expiry = root.AddComponent<DestroyOnTimer>();
			// An uncollected can is removed after 25 seconds.
			expiry.duration = StaticValues.canLifetime;

			GameObject can = PrefabAPI.InstantiateClone(root, name, true);
			Object.Destroy(root);
			return can;
		}

		private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale, Color color, PrimitiveType type = PrimitiveType.Cube) {
			GameObject box = GameObject.CreatePrimitive(type);
			box.name = name;
			Object.DestroyImmediate(box.GetComponent<Collider>()); // Colliders are decided per prop, not per piece.
			box.transform.SetParent(parent, false);
			box.transform.localPosition = pos;
			box.transform.localScale = scale;
			box.GetComponent<Renderer>().sharedMaterial = Art.MakeMaterial(color);
			return box;
		}

		internal static List<GameObject> bodyPrefabs = new List<GameObject>();
		internal static List<SurvivorDef> survivorDefinitions = new List<SurvivorDef>();
	}
}
