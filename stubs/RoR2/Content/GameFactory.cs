// Stand-in for the game's own prefabs and materials (the part of RoR2.LegacyResourcesAPI / Addressables that makes
// them): plain objects made by kind (body, master, spawn card, display, survivor pod, projectile, effect, material)
// from a short table of the game's names and sizes. Templates live under an inactive holder, so they do not run.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    internal static partial class GameContent
    {
        // Body name -> capsule height, radius, base health, base damage, move speed, flies. The capsule is also the hurt
        // box, so the Beetle's is its broad shell.
        static readonly Dictionary<string, (float h, float r, float hp, float dmg, float speed, bool flies)> bodyTable = new()
        {
            ["Commando"] = (1.82f, 0.5f, 110f, 12f, 7f, false),
            ["Huntress"] = (1.7f, 0.45f, 90f, 12f, 7f, false),
            ["Merc"] = (1.8f, 0.5f, 110f, 12f, 7f, false),
            ["Loader"] = (2.4f, 0.7f, 160f, 12f, 7f, false),
            ["Toolbot"] = (3.2f, 1.2f, 200f, 14f, 7f, false),
            ["Captain"] = (2.1f, 0.6f, 110f, 12f, 7f, false),
            ["Beetle"] = (1.8f, 1.3f, 80f, 12f, 6f, false),
            ["Lemurian"] = (2.2f, 0.9f, 80f, 11f, 6f, false),
            ["Imp"] = (1.6f, 0.5f, 140f, 10f, 13f, false),
            ["Golem"] = (4.5f, 1.6f, 480f, 20f, 5f, false),
            ["Wisp"] = (1f, 0.5f, 35f, 3.5f, 7f, true),
            ["Vulture"] = (1.6f, 0.9f, 140f, 15f, 12f, true),
            ["Jellyfish"] = (1.4f, 0.9f, 60f, 5f, 5f, true),
        };
        static readonly string[] survivorNames = { "Commando", "Huntress", "Merc", "Loader", "Toolbot", "Captain" };
        // Spawn card name -> body name.
        static readonly Dictionary<string, string> cardTable = new()
        {
            ["cscBeetle"] = "Beetle", ["cscLemurian"] = "Lemurian", ["cscImp"] = "Imp", ["cscGolem"] = "Golem",
            ["cscLesserWisp"] = "Wisp", ["cscVulture"] = "Vulture", ["cscJellyfish"] = "Jellyfish",
        };
        // Projectile name -> speed, blast radius (0: hits one target), gravity.
        static readonly Dictionary<string, (float speed, float blast, bool gravity)> projectileTable = new()
        {
            ["FMJ"] = (120f, 0f, false), ["CommandoGrenadeProjectile"] = (45f, 11f, true), ["MageFireboltBasic"] = (80f, 0f, false),
            ["Fireball"] = (60f, 0f, false), ["LemurianBigFireball"] = (50f, 6f, false), ["ImpVoidspikeProjectile"] = (60f, 0f, false),
            ["WispFireball"] = (50f, 0f, false),
        };
        static readonly HashSet<string> effectNames = new() { "OmniImpactVFX", "OmniExplosionVFX", "CaptainSupplyDropImpact", "ImpactGeneric" };
        static readonly HashSet<string> materialNames = new() { "matCommandoDualies", "matBarrier", "matCaptainBodyArmorShield" };

        internal static readonly List<SkillDef> gameSkillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> gameSkillFamilies = new List<SkillFamily>();

        static GameObject holder;
        static Mesh capsuleMesh, cubeMesh;
        static ItemDisplayRuleSet displayRules;

        static bool IsSurvivor(string n) => Array.IndexOf(survivorNames, n) >= 0;

        // Legacy paths ("Prefabs/CharacterBodies/CommandoBody") and Addressables keys ("RoR2/Base/Commando/CommandoBody.prefab").
        static Object Make(string path)
        {
            string file = path.Substring(path.LastIndexOf('/') + 1);
            if (path.StartsWith("RoR2/", StringComparison.Ordinal))
            {
                int dot = file.LastIndexOf('.');
                string ext = dot >= 0 ? file.Substring(dot) : "";
                file = dot >= 0 ? file.Substring(0, dot) : file;
                if (ext == ".mat") return materialNames.Contains(file) ? MakeMaterial(file) : null;
                return ext == ".prefab" ? ByName(file) : null;
            }
            if (path.StartsWith("SpawnCards/CharacterSpawnCards/", StringComparison.Ordinal)) return Card(file);
            if (path.StartsWith("Prefabs/NetworkedObjects/", StringComparison.Ordinal)) return file == "SurvivorPod" ? Pod() : null;
            if (path.StartsWith("Prefabs/Projectiles/", StringComparison.Ordinal)) return projectileTable.ContainsKey(file) ? ByName(file) : null;
            if (path.StartsWith("Prefabs/Effects/", StringComparison.Ordinal)) return effectNames.Contains(file) ? ByName(file) : null;
            if (path.StartsWith("Prefabs/CharacterBodies/", StringComparison.Ordinal) && file.EndsWith("Body")
                || path.StartsWith("Prefabs/CharacterMasters/", StringComparison.Ordinal) && file.EndsWith("Master")
                || path.StartsWith("Prefabs/CharacterDisplays/", StringComparison.Ordinal) && file.EndsWith("Display"))
                return ByName(file);
            return null;
        }

        // The same object whichever way it is asked for.
        static Object ByName(string file)
        {
            string key = "name:" + file;
            if (cache.TryGetValue(key, out Object o)) return o;
            o = null;
            if (file.EndsWith("Body") && bodyTable.ContainsKey(Strip(file, "Body"))) o = Body(Strip(file, "Body"));
            else if (file.EndsWith("Master") && bodyTable.ContainsKey(Strip(file, "Master")) && !IsSurvivor(Strip(file, "Master"))) o = Master(Strip(file, "Master"));
            else if (file.EndsWith("Display") && IsSurvivor(Strip(file, "Display"))) o = Display(Strip(file, "Display"));
            else if (projectileTable.ContainsKey(file)) o = MakeProjectile(file);
            else if (effectNames.Contains(file)) o = Effect(file);
            else if (file == "SurvivorPod") o = Pod();
            cache[key] = o;
            return o;
        }

        static string Strip(string s, string suffix) => s.Substring(0, s.Length - suffix.Length);

        static GameObject Template(string name)
        {
            if (!holder)
            {
                holder = new GameObject("GamePrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            GameObject p = GameObject.CreatePrimitive(type);
            Mesh m = p.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(p);
            return m;
        }

        static Material MakeMaterial(string name)
        {
            Shader shader = Shader.Find("Hopoo Games/Deferred/Standard");
            foreach (string prop in new[] { "_Color", "_MainTex", "_NormalTex", "_EmColor", "_EmTex", "_Smoothness", "_SpecularStrength", "_Cull" })
                shader.AddProperty(prop, prop.EndsWith("Tex") ? UnityEngine.Rendering.ShaderPropertyType.Texture
                    : prop.EndsWith("Color") ? UnityEngine.Rendering.ShaderPropertyType.Color : UnityEngine.Rendering.ShaderPropertyType.Float);
            return new Material(shader) { name = name };
        }

        // A visible part: a skinned mesh scaled to the given size, with its renderer info for the CharacterModel.
        static CharacterModel.RendererInfo Part(Transform parent, string name, Vector3 center, Vector3 size, bool cube)
        {
            if (!capsuleMesh) { capsuleMesh = PrimitiveMesh(PrimitiveType.Capsule); cubeMesh = PrimitiveMesh(PrimitiveType.Cube); }
            Transform t = Child(parent, name, center);
            t.localScale = cube ? size : new Vector3(size.x, size.y * 0.5f, size.z);
            SkinnedMeshRenderer r = t.gameObject.AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = cube ? cubeMesh : capsuleMesh;
            r.sharedMaterial = MakeMaterial("mat" + name);
            return new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial };
        }

        // A model: a capsule body and head, the anchors the item displays use, a default skin.
        static Transform Model(Transform parent, string n, float h, float r, CharacterBody body)
        {
            Transform model = Child(parent, "mdl" + n, Vector3.zero);
            var infos = new List<CharacterModel.RendererInfo>
            {
                Part(model, n + "Mesh", new Vector3(0f, h * 0.42f, 0f), new Vector3(r * 2f, h * 0.84f, r * 2f), false),
                Part(model, n + "HeadMesh", new Vector3(0f, h * 0.9f, 0f), Vector3.one * (h * 0.2f), true),
            };
            CharacterModel cm = model.gameObject.AddComponent<CharacterModel>();
            cm.body = body;
            cm.baseRendererInfos = infos.ToArray();
            cm.itemDisplayRuleSet = displayRules ??= DisplayRules();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (anchor, y, x) in new[] { ("Head", 0.9f, 0f), ("Chest", 0.7f, 0f), ("Pelvis", 0.5f, 0f), ("HandL", 0.5f, -1f), ("HandR", 0.5f, 1f),
                                                    ("FootL", 0.05f, -0.5f), ("FootR", 0.05f, 0.5f), ("Base", 0f, 0f), ("MuzzleRight", 0.6f, 1f) })
                pairs.Add(new ChildLocator.NameTransformPair { name = anchor, transform = Child(model, anchor, new Vector3(x * r, y * h, 0f)) });
            model.gameObject.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + n + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model.gameObject;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = cm.baseRendererInfos;
            model.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        // Item displays on the model's anchors for a few of the game's items and equipment (the others have none).
        static ItemDisplayRuleSet DisplayRules()
        {
            var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            set.name = "idrsSurvivor";
            var groups = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            foreach (var (key, anchor) in new (Object, string)[] { (RoR2Content.Items.Syringe, "Chest"), (RoR2Content.Items.Hoof, "FootL"),
                                                                   (RoR2Content.Items.Bear, "Chest"), (RoR2Content.Equipment.Fruit, "HandR") })
            {
                GameObject follower = Template("Display" + key.name);
                Part(follower.transform, "mdl" + key.name, Vector3.zero, Vector3.one * 0.3f, true);
                var rule = new ItemDisplayRule { ruleType = ItemDisplayRuleType.ParentedPrefab, followerPrefab = follower, childName = anchor,
                    localPos = new Vector3(0f, 0.1f, 0.1f), localAngles = Vector3.zero, localScale = Vector3.one * 0.3f };
                groups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = key, displayRuleGroup = new DisplayRuleGroup { rules = new[] { rule } } });
            }
            set.keyAssetRuleGroups = groups.ToArray();
            return set;
        }

        static GenericSkill Slot(GameObject root, string n, string slot, float recharge)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = n + slot;
            def.skillNameToken = (n + "_" + slot + "_NAME").ToUpperInvariant();
            def.skillDescriptionToken = (n + "_" + slot + "_DESCRIPTION").ToUpperInvariant();
            // Every slot's skill here starts Idle on the Weapon machine, and its recharge depends
            // only on the slot (0, 4, 6 or 10 seconds for every body); in the game, each
            // survivor's skills start their own attack states and have their own cooldowns.
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = "Weapon";
            def.baseRechargeInterval = recharge;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = n + slot + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            gameSkillDefs.Add(def);
            gameSkillFamilies.Add(family);
            GenericSkill skill = root.AddComponent<GenericSkill>();
            skill.skillName = slot;
            skill._skillFamily = family;
            return skill;
        }

        static GameObject Body(string n)
        {
            var d = bodyTable[n];
            bool survivor = IsSurvivor(n);
            GameObject root = Template(n + "Body");
            root.layer = (survivor ? LayerIndex.playerBody : LayerIndex.enemyBody).intVal;
            root.AddComponent<NetworkIdentity>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.height = d.h;
            capsule.radius = d.r;
            if (d.flies)
            {
                Rigidbody rigid = root.AddComponent<Rigidbody>();
                rigid.useGravity = false;
                rigid.mass = 100f;
                root.AddComponent<RigidbodyMotor>().rigid = rigid;
            }
            else root.AddComponent<CharacterMotor>();
            CharacterBody body = root.AddComponent<CharacterBody>();
            body.baseNameToken = n.ToUpperInvariant() + "_BODY_NAME";
            body.subtitleNameToken = n.ToUpperInvariant() + "_BODY_SUBTITLE";
            body.baseMaxHealth = d.hp; body.levelMaxHealth = d.hp * 0.3f;
            body.baseDamage = d.dmg; body.levelDamage = d.dmg * 0.2f;
            body.baseMoveSpeed = d.speed;
            body.baseJumpPower = 15f;
            body.baseJumpCount = n == "Merc" ? 2 : 1;
            body.portraitIcon = new Texture2D(4, 4) { name = "tex" + n + "Icon" };
            root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>().teamIndex = survivor ? TeamIndex.Player : TeamIndex.Monster;
            root.AddComponent<InputBankTest>();
            SkillLocator locator = root.AddComponent<SkillLocator>();
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = survivor, skillNameToken = n.ToUpperInvariant() + "_PASSIVE_NAME" };
            locator.primary = Slot(root, n, "Primary", 0f);
            locator.secondary = Slot(root, n, "Secondary", 4f);
            locator.utility = Slot(root, n, "Utility", 6f);
            locator.special = Slot(root, n, "Special", 10f);
            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            // A survivor's body comes in through a spawn state that ends in its main state (the intro itself is left
            // out): no initial state, so a body spawned without a pod starts in the main state its prefab names.
            if (!survivor) bodyMachine.initialStateType = bodyMachine.mainStateType;
            EntityStateMachine weapon = root.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            root.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weapon };

            body.aimOriginTransform = Child(root.transform, "AimOrigin", new Vector3(0f, d.h * 0.35f, 0f));
            Transform pivot = Child(root.transform, "CameraPivot", new Vector3(0f, d.h * 0.35f, 0f));
            root.AddComponent<CameraTargetParams>().cameraPivotTransform = pivot;
            Transform modelBase = Child(root.transform, "ModelBase", new Vector3(0f, -d.h * 0.5f, 0f));
            Transform model = Model(modelBase, n, d.h, d.r, body);
            CharacterDirection direction = root.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase;
            ModelLocator modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model;
            modelLocator.modelBaseTransform = modelBase;

            // The hurt box: a capsule on the precise-entity layer around the model.
            Transform hurt = Child(model, "HurtBox", new Vector3(0f, d.h * 0.5f, 0f));
            hurt.gameObject.layer = LayerIndex.entityPrecise.intVal;
            CapsuleCollider hurtCollider = hurt.gameObject.AddComponent<CapsuleCollider>();
            hurtCollider.height = d.h;
            hurtCollider.radius = d.r;
            HurtBox box = hurt.gameObject.AddComponent<HurtBox>();
            box.isBullseye = true;
            box.indexInGroup = 0;
            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { box };
            group.mainHurtBox = box;
            group.bullseyeCount = 1;
            box.hurtBoxGroup = group;
            if (survivor) body.preferredPodPrefab = Pod();
            return root;
        }

        static GameObject Master(string n)
        {
            GameObject root = Template(n + "Master");
            root.AddComponent<NetworkIdentity>();
            CharacterMaster master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)ByName(n + "Body");
            master.teamIndex = TeamIndex.Monster;
            // The master gets a BaseAI but no AISkillDriver components; in the game, monster
            // masters carry drivers that decide when the AI moves and uses its skills.
            root.AddComponent<BaseAI>();
            return root;
        }

        static CharacterSpawnCard Card(string file)
        {
            if (!cardTable.TryGetValue(file, out string n)) return null;
            CharacterSpawnCard card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = file;
            card.prefab = (GameObject)ByName(n + "Master");
            return card;
        }

        static GameObject Display(string n)
        {
            var d = bodyTable[n];
            GameObject root = Template(n + "Display");
            Model(root.transform, n, d.h, d.r, null);
            return root;
        }

        // The survivor pod: a model with its meshes, a fading part and a seat that releases its passenger.
        static GameObject Pod()
        {
            string key = "name:SurvivorPod";
            if (cache.TryGetValue(key, out Object o)) return (GameObject)o;
            GameObject root = Template("SurvivorPod");
            cache[key] = root;
            root.AddComponent<NetworkIdentity>();
            Transform model = Child(root.transform, "mdlEscapePod", Vector3.zero);
            Part(model, "EscapePodMesh", new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 2f), false);
            Part(model, "EscapePodDoorMesh", new Vector3(0f, 1.5f, 1f), new Vector3(1.2f, 2f, 0.2f), true);
            Transform flames = Child(model, "Flames", Vector3.zero);
            flames.gameObject.AddComponent<ParticleSystemRenderer>();
            flames.gameObject.AddComponent<AnimateShaderAlpha>();
            model.gameObject.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Door", transform = model.Find("EscapePodDoorMesh") },
            };
            root.AddComponent<ModelLocator>().modelTransform = model;
            VehicleSeat seat = root.AddComponent<VehicleSeat>();
            seat.seatPosition = Child(root.transform, "SeatPosition", new Vector3(0f, 1f, 0f));
            seat.exitPosition = Child(root.transform, "ExitPosition", new Vector3(0f, 0f, 2.5f));
            root.AddComponent<SurvivorPodController>().vehicleSeat = seat;
            BoxCollider collider = root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 1.5f, 0f);
            collider.size = new Vector3(2f, 3f, 2f);
            return root;
        }

        static GameObject MakeProjectile(string n)
        {
            var d = projectileTable[n];
            GameObject root = Template(n);
            root.layer = LayerIndex.projectile.intVal;
            root.AddComponent<NetworkIdentity>();
            root.AddComponent<TeamFilter>();
            SphereCollider collider = root.AddComponent<SphereCollider>();
            collider.radius = 0.3f;
            collider.isTrigger = true;
            Rigidbody rigid = root.AddComponent<Rigidbody>();
            rigid.useGravity = d.gravity;
            ProjectileController controller = root.AddComponent<ProjectileController>();
            controller.ghostPrefab = Ghost(n + "Ghost");
            root.AddComponent<ProjectileDamage>();
            ProjectileSimple simple = root.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = d.speed;
            // Every projectile made here lives 5 seconds, whatever its kind.
            simple.lifetime = 5f;
            if (d.blast > 0f) root.AddComponent<ProjectileImpactExplosion>().blastRadius = d.blast;
            else root.AddComponent<ProjectileSingleTargetImpact>();
            return root;
        }

        static GameObject Ghost(string name)
        {
            GameObject root = Template(name);
            root.AddComponent<ProjectileGhostController>();
            Part(root.transform, name + "Mesh", Vector3.zero, Vector3.one * 0.4f, false);
            Child(root.transform, "Trail", Vector3.zero).gameObject.AddComponent<TrailRenderer>();
            return root;
        }

        static GameObject Effect(string n)
        {
            GameObject root = Template(n);
            root.AddComponent<EffectComponent>();
            root.AddComponent<DestroyOnTimer>().duration = 2f;
            Child(root.transform, "Particles", Vector3.zero).gameObject.AddComponent<ParticleSystemRenderer>();
            return root;
        }

        static GameObject Blueprint()
        {
            GameObject root = Template("CaptainSupplyDropBlueprint");
            BlueprintController blueprint = root.AddComponent<BlueprintController>();
            blueprint.rotationTransform = Child(root.transform, "Rotation", Vector3.zero);
            return root;
        }
    }
}
