/*
 * Loads the imported model from an asset bundle beside the plugin and grafts it onto the
 * survivor's body prefab and its character select display, removing the renderers the rig came
 * with. Apply runs the chain for the body: Swap instantiates the model and repoints CharacterModel
 * and DitherModel at its renderers, ScaleBody resizes the model and capsule to the configured
 * height, and CreateDefaultSkin builds the skins. Apply stores the bundle in a static field, so
 * ApplyDisplay only works after Apply has loaded it. The two materials are built lazily from that
 * bundle and shared by the renderers.
 */
using PepsimanMod.Components;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Replaces the placeholder rig on Pepsiman's body model with the imported model from the
    /// AssetBundle: renderers swapped, body scaled to the configured height with the aim origin
    /// and camera pivot raised to match. Never touches other characters.
    /// </summary>
    public static class ModelSwap
    {
        /// <summary>
        /// MakeSkin appends every skin it makes here.
        /// </summary>
        internal static readonly List<SkinDef> skinDefs = new List<SkinDef>();
        public const string BundleName = "pepsiman";
        public static AssetBundle bundle;
        static Material material;
        static Material chromeMaterial;
        /// <summary>
        /// Dividing the configured height by this gives the scale; for example, a 2.85 m setting
        /// gives 2.85 / 1.9 = 1.5.
        /// </summary>
        public const float ImportedHeight = 1.9f; // bounding height in Unity units at scale 1

        /// <summary>Also builds the skins.</summary>
        public static void Apply(GameObject bodyPrefab)
        {
            string path = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "AssetBundles", BundleName);
            // Without the bundle, the body keeps its placeholder renderers and no skins are built
            // here.
            if (!File.Exists(path))
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no asset bundle at " + path + " - using placeholder model");
                return;
            }
            bundle = AssetBundle.LoadFromFile(path);
            if (!bundle) { PepsimanPlugin.Log.LogError("[Pepsiman] failed to load asset bundle"); return; }
            GameObject modelPrefab = bundle.LoadAsset<GameObject>("PepsimanModel");
            if (!modelPrefab) { PepsimanPlugin.Log.LogError("[Pepsiman] PepsimanModel not in bundle"); return; }

            // The body prefab must carry a ModelLocator with a model transform; Swap and ScaleBody
            // both act on that transform.
            Transform modelRoot = bodyPrefab.GetComponent<ModelLocator>().modelTransform;
            Swap(modelRoot, modelPrefab, "PepsimanVisual");
            ScaleBody(bodyPrefab, modelRoot);

            // Find relies on the name Swap gave the instance.
            GameObject visual = modelRoot.Find("PepsimanVisual").gameObject;
            visual.AddComponent<FizzMuscle>();
            visual.AddComponent<PepsimanChain>();
            visual.AddComponent<PepsimanAnimator>();

            ModelSkinController skinController = modelRoot.GetComponent<ModelSkinController>();
            if (skinController) UnityEngine.Object.DestroyImmediate(skinController); // we supply our own SkinDef
            // The old controller is removed first, and CreateDefaultSkin adds a new one that holds
            // its own skins.
            CreateDefaultSkin(modelRoot);
        }

        /// <summary>Same imported model on the character select display.</summary>
        public static void ApplyDisplay(GameObject display)
        {
            // Returns without changes when Apply has not loaded the bundle.
            if (!bundle) return;
            GameObject modelPrefab = bundle.LoadAsset<GameObject>("PepsimanModel");
            if (!modelPrefab) return;
            Swap(display.transform, modelPrefab, "PepsimanDisplayVisual");
            Transform visual = display.transform.Find("PepsimanDisplayVisual");
            if (visual)
            {
                // The display has no ScaleBody step, so the visual is scaled directly by the same
                // height ratio.
                visual.localScale = Vector3.one * (PepsimanPlugin.ModelHeight / ImportedHeight);
                visual.gameObject.AddComponent<PepsimanAnimator>();
                visual.gameObject.AddComponent<PepsimanChain>();
            }
            ModelSkinController displaySkin = display.GetComponentInChildren<ModelSkinController>(true);
            // Looks for a skin controller anywhere under the display, including inactive objects.
            if (displaySkin) UnityEngine.Object.DestroyImmediate(displaySkin);
        }

        // materials for the imported model's renderers
        public static Material SuitMaterial
        {
            get
            {
                // Returns the same lazily built suit material as BodyMaterial.
                return BodyMaterial;
            }
        }

        public static Material ChromeMaterial
        {
            get
            {
                // Built on first access from the bundle's albedo texture with chrome shine, then
                // reused; the bundle must already be loaded.
                if (!chromeMaterial) chromeMaterial = Art.MakeTexturedMaterial(bundle.LoadAsset<Texture2D>("texPepsimanAlbedo"), null, Art.Shine.Chrome);
                return chromeMaterial;
            }
        }

        static void ScaleBody(GameObject bodyPrefab, Transform model)
        {
            float f = PepsimanPlugin.ModelHeight / ImportedHeight;
            model.localScale = Vector3.one * f;
            CapsuleCollider col = bodyPrefab.GetComponent<CapsuleCollider>();
            float deltaY = 0f;
            if (col)
            {
                // deltaY is how much the capsule grows. With height 2 and f 1.5 it grows by 1, and
                // raising the center by half of that keeps the capsule's bottom where it was.
                deltaY = col.height * (f - 1f);
                col.height *= f;
                col.center += Vector3.up * (deltaY * 0.5f);
                // The radius grows with the square root of f and is capped at 0.8; for example,
                // radius 0.5 at f 1.5 becomes about 0.61.
                col.radius = Mathf.Min(0.8f, col.radius * Mathf.Sqrt(f));
            }
            // The aim origin and camera pivot move up by 90% of the capsule's growth. When f is
            // below 1, deltaY is negative and both move down.
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (body && body.aimOriginTransform)
                body.aimOriginTransform.localPosition += Vector3.up * (deltaY * 0.9f); // aim at the raised head
            CameraTargetParams camParams = bodyPrefab.GetComponent<CameraTargetParams>();
            if (camParams && camParams.cameraPivotTransform)
                camParams.cameraPivotTransform.localPosition += Vector3.up * (deltaY * 0.9f);
            PepsimanPlugin.Log.LogInfo("[Pepsiman] body scaled x" + f.ToString("F2") + " (height " + PepsimanPlugin.ModelHeight.ToString("F2") + " m, capsule +" + deltaY.ToString("F2") + ")");
        }

        /// <summary>Default skin plus, when the bundle holds the classic texture, the "Original" skin.</summary>
        static void CreateDefaultSkin(Transform modelRoot)
        {
            // Skins take the CharacterModel's renderer infos, which Swap has already pointed at
            // the new renderers.
            RoR2.CharacterModel cm = modelRoot.GetComponent<RoR2.CharacterModel>();
            if (!cm) { PepsimanPlugin.Log.LogWarning("[Pepsiman] no CharacterModel on the body model, skipping default skin"); return; }
            LanguageAPI.Add("PEPSIMAN_SKIN_ORIGINAL", "Original");
            var skins = new List<SkinDef>();
            // Each skin gets its own clone of the renderer info array, so the loop below sets the
            // classic material only in its copy.
            skins.Add(MakeSkin(modelRoot, "skinPepsimanDefault", "PEPSIMAN_SKIN_DEFAULT", Art.Icon("icoSkinDefault", Color.white), (RoR2.CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone(), null));
            // The classic skin exists only when the bundle loaded and contains that texture.
            var classicTex = bundle ? bundle.LoadAsset<Texture2D>("texPepsimanClassicAlbedo") : null;
            if (classicTex)
            {
                Material classicMat = Art.MakeTexturedMaterial(classicTex, null, Art.Shine.Chrome);
                classicMat.name = "matPepsimanOriginal";
                RoR2.CharacterModel.RendererInfo[] classicInfos = (RoR2.CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone();
                for (int i = 0; i < classicInfos.Length; i++) classicInfos[i].defaultMaterial = classicMat;
                // The unlock comes from the reflection lookup; null leaves the skin available from
                // the start.
                skins.Add(MakeSkin(modelRoot, "skinPepsimanOriginal", "PEPSIMAN_SKIN_ORIGINAL", Art.Icon("icoSkinOriginal", Color.white), classicInfos, FindUnlockable()));
            }
            else
            {
                PepsimanPlugin.Log.LogInfo("[Pepsiman] no classic texture in the bundle: only the default skin");
            }
            // The default skin is added first, so it sits at index 0.
            modelRoot.gameObject.AddComponent<RoR2.ModelSkinController>().skins = skins.ToArray();
            PepsimanPlugin.Log.LogInfo("[Pepsiman] skins registered: " + string.Join(", ", skins.ConvertAll(x => x.name)));
        }

        static SkinDef MakeSkin(Transform modelRoot, string skinName, string nameToken, Sprite icon, RoR2.CharacterModel.RendererInfo[] infos, RoR2.UnlockableDef unlock)
        {
            // The renderer infos go into a SkinDefParams asset that the SkinDef points to. The
            // skin has no base skins and sets unlockableDef only when one is given.
            SkinDefParams smParams = ScriptableObject.CreateInstance<SkinDefParams>();
            smParams.name = skinName + "Params";
            smParams.rendererInfos = infos;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            skin.nameToken = nameToken;
            skin.icon = icon;
            skin.rootObject = modelRoot.gameObject;
            skin.baseSkins = new SkinDef[0];
            skin.skinDefParams = smParams;
            if (unlock) skin.unlockableDef = unlock;
            skinDefs.Add(skin);
            return skin;
        }

        /// <summary>Unlocks.OriginalSkinUnlockable looked up by reflection, null when it is absent.</summary>
        static RoR2.UnlockableDef FindUnlockable()
        {
            try
            {
                // Resolves the type and its public static field by name at run time. It yields
                // null when no such type or field exists or the value is not an UnlockableDef; any
                // exception is logged and also yields null.
                Type t = typeof(ModelSwap).Assembly.GetType("PepsimanMod.Modules.Unlocks");
                System.Reflection.FieldInfo f = t != null ? t.GetField("OriginalSkinUnlockable") : null;
                RoR2.UnlockableDef u = f != null ? f.GetValue(null) as RoR2.UnlockableDef : null;
                PepsimanPlugin.Log.LogInfo("[Pepsiman] original skin unlock: " + (u ? u.cachedName : "none (skin is unlocked from the start)"));
                return u;
            }
            catch (Exception e)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] unlock lookup failed: " + e.Message);
                return null;
            }
        }

        /// <summary>Suit material, shared by every non-chrome Pepsiman renderer.</summary>
        public static Material BodyMaterial
        {
            get
            {
                // Created once from the bundle's albedo texture with suit shine; the bundle must
                // be loaded, as Apply ensures before Swap asks for it.
                if (!material) material = Art.MakeTexturedMaterial(bundle.LoadAsset<Texture2D>("texPepsimanAlbedo"), null, Art.Shine.Suit);
                return material;
            }
        }

        /// <summary>
        /// Returns the first skinned mesh renderer of the new model, or null when it has none.
        /// </summary>
        static SkinnedMeshRenderer Swap(Transform root, GameObject modelPrefab, string name)
        {
            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, root);
            model.name = name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            SkinnedMeshRenderer bodyRenderer = null;
            var infos = new List<RoR2.CharacterModel.RendererInfo>();
            var renderers = new List<Renderer>();
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                // A renderer whose object name contains Chrome, in any letter case, gets the
                // chrome material and every other one gets the suit material, so the first call
                // builds whichever materials are needed.
                Material mat = r.name.IndexOf("Chrome", StringComparison.OrdinalIgnoreCase) >= 0 ? ChromeMaterial : SuitMaterial;
                r.sharedMaterial = mat;
                // Clears forceRenderingOff so every imported renderer draws.
                r.forceRenderingOff = false;
                if (!bodyRenderer) bodyRenderer = r as SkinnedMeshRenderer;
                renderers.Add(r);
                // Every renderer casts shadows, takes overlays and stays visible on death.
                infos.Add(new RoR2.CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = mat,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }

            // remove every renderer that came with the rig, except our new model
            int removed = 0;
            // Walks all renderers under root, inactive ones included, and destroys each one
            // outside the new model; the count goes to the log.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.transform.IsChildOf(model.transform)) continue;
                UnityEngine.Object.DestroyImmediate(r);
                removed++;
            }

            // repoint the model components at the new renderers
            var cm = root.GetComponentInChildren<RoR2.CharacterModel>(true);
            // The infos are replaced only when the new model produced renderers; the dither list
            // below follows the same rule.
            if (cm && infos.Count > 0) cm.baseRendererInfos = infos.ToArray();
            var dither = root.GetComponentInChildren<RoR2.DitherModel>(true);
            if (dither && renderers.Count > 0) dither.renderers = renderers.ToArray();

            PepsimanPlugin.Log.LogInfo("[Pepsiman] model swap on " + root.name + ": removed " + removed + " renderers, CharacterModel=" + (cm != null) + ", DitherModel=" + (dither != null));
            return bodyRenderer;
        }
    }
}
