/*
 * Builds two networked prefabs at startup: a three-wide vending-machine barricade and a Pepsi
 * truck prop. Each one starts as a temporary scene root with a NetworkIdentity and a Visual child
 * holding its shapes, plus its behaviour and lifetime components. The root is cloned with
 * PrefabAPI.InstantiateClone and then destroyed. Init must run before the public fields are read,
 * because they stay null until then.
 */
using PepsimanMod.Components;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    // Alt skill prefabs: vending machine (barricade) and Pepsi truck
    public static class AltPrefabs
    {
        public static GameObject barricade;
        public static GameObject truck;

        public static void Init()
        {
            barricade = BuildBarricade();
            truck = BuildTruck();
        }

        /// <summary>A colliderless primitive for composing simple shapes
        /// (truck, fallback machines, wheels).</summary>
        private static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 scale,
            Color color, PrimitiveType type = PrimitiveType.Cube)
        {
            // The name parameter only labels the object and is not required to be unique.
            var piece = GameObject.CreatePrimitive(type);
            piece.name = name;
            // Removed at once: the prefab is cloned in this same frame, before a deferred Destroy
            // would run.
            UnityEngine.Object.DestroyImmediate(piece.GetComponent<Collider>());
            // Passing false keeps pos and scale relative to the parent, not to world space.
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = pos;
            piece.transform.localScale = scale;
            // Assigned as sharedMaterial, so the renderer uses the built material directly rather
            // than making its own copy.
            piece.GetComponent<Renderer>().sharedMaterial = Art.MakeMaterial(color);
            return piece;
        }

        private static GameObject BuildBarricade()
        {
            var root = new GameObject("PepsiBarricade");
            // Without a NetworkIdentity, clones of this prefab could not be spawned over the
            // network.
            root.AddComponent<NetworkIdentity>();
            var visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);
            // the vending machine model from the asset bundle, if it loaded
            var gameModel = ModelSwap.bundle
                ? ModelSwap.bundle.LoadAsset<GameObject>("PepsiMachineModel") : null;
            // The width is both the spacing between machines and a third of the collider width.
            // With the model, 1.3 × 3 gives a 3.9-unit collider.
            float width = 1.3f;
            float deviceScale = 1.3f;
            if (gameModel)
            {
                var machineMat = Art.MakeTexturedMaterial(
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineAlbedo"),
                    ModelSwap.bundle.LoadAsset<Texture2D>("texPepsiMachineNormal"),
                    Art.Shine.Default);
                // Places three copies at i = −1, 0 and 1, which puts them at x = −1.3, 0 and 1.3.
                for (int i = -1; i <= 1; i++)
                {
                    var piece = UnityEngine.Object.Instantiate(gameModel, visual);
                    piece.name = "Machine" + i;
                    piece.transform.localPosition = new Vector3(i * width, 0f, 0f);
                    piece.transform.localRotation = Quaternion.identity;
                    piece.transform.localScale = Vector3.one * deviceScale;
                    // Passing true also retextures renderers on inactive children.
                    foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
                        r.sharedMaterial = machineMat;
                }
            }
            else
            {
                for (int i = -1; i <= 1; i++)
                {
                    // The fallback body is centred at y 1.2 with a height of 2.4, so it rests on y
                    // 0. The stripe is slightly larger so it shows through the body, and the
                    // window sits at z 0.5, just past the body's front face at 0.475.
                    Box(visual, "Body" + i, new Vector3(i * 1.7f, 1.2f, 0f), new Vector3(1.55f, 2.4f, 0.95f),
                        StaticValues.pepsiBlue);
                    Box(visual, "Stripe" + i, new Vector3(i * 1.7f, 1.55f, 0.03f), new Vector3(1.6f, 0.45f, 0.98f),
                        StaticValues.pepsiRed);
                    Box(visual, "Window" + i, new Vector3(i * 1.7f, 1f, 0.5f), new Vector3(1f, 0.9f, 0.05f), Color.white);
                }
                // The fallback machines are spaced 1.7 apart, so the collider below becomes 5.1
                // wide.
                width = 1.7f;
            }
            var col = root.AddComponent<BoxCollider>();
            // A centre of 1.2 with a height of 2.4 makes the collider span from y 0 to y 2.4,
            // matching the machines.
            col.center = new Vector3(0f, 1.2f, 0f);
            col.size = new Vector3(width * 3f, 2.4f, 1.1f);
            root.AddComponent<BarricadeAura>();
            // Each barricade clone removes itself after 7 seconds.
            root.AddComponent<DestroyOnTimer>().duration = 7f;
            // Puts the root, and so its collider, on the game's world layer.
            root.layer = LayerIndex.world.intVal;
            var prefab = PrefabAPI.InstantiateClone(root, "PepsiBarricade");
            // The prefab is already a separate copy, so the scene-side root can go.
            UnityEngine.Object.Destroy(root);
            return prefab;
        }

        /// <summary>
        /// The truck gets no collider, since every piece comes from Box, which strips them.
        /// </summary>
        private static GameObject BuildTruck()
        {
            var root = new GameObject("PepsiTruckProp");
            root.AddComponent<NetworkIdentity>();
            var visual = new GameObject("Visual").transform;
            visual.SetParent(root.transform, false);
            Box(visual, "Trailer", new Vector3(0f, 1.9f, -2.2f), new Vector3(2.8f, 2.8f, 5.2f), StaticValues.pepsiBlue);
            Box(visual, "Stripe", new Vector3(0f, 1.9f, -2.2f), new Vector3(2.85f, 0.7f, 5.25f), StaticValues.pepsiRed);
            Box(visual, "Cab", new Vector3(0f, 1.5f, 1.2f), new Vector3(2.6f, 2f, 1.9f), Color.white);
            Box(visual, "Glass", new Vector3(0f, 1.9f, 2.17f), new Vector3(2.2f, 0.9f, 0.05f), new Color(0.2f, 0.3f, 0.4f));
            // Makes six wheels: three axle positions along z, each with a left and a right wheel.
            // Each cylinder is turned 90° about z so its axis lies across the truck.
            foreach (float wz in new[] { 1.4f, -1.2f, -3.4f })
                foreach (float wx in new[] { -1.45f, 1.45f })
                    Box(visual, "Wheel", new Vector3(wx, 0.55f, wz), new Vector3(0.5f, 0.55f, 1.1f),
                        Color.black, PrimitiveType.Cylinder).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            root.AddComponent<PepsiTruck>();
            // The truck prop removes itself after 2.2 seconds.
            root.AddComponent<DestroyOnTimer>().duration = 2.2f;
            var prefab = PrefabAPI.InstantiateClone(root, "PepsiTruckProp");
            UnityEngine.Object.Destroy(root);
            return prefab;
        }
    }
}
