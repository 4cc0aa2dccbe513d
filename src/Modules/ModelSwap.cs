using System.Collections.Generic;
using System.IO;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PepsimanMod.Modules;

/// <summary>
/// Loads the asset bundle and swaps every renderer under the body's model root for the
/// Pepsiman mesh.
/// </summary>
public static class ModelSwap
{
    public const string BundleName = "pepsiman";

    public static AssetBundle bundle;
    private static Material material;       // shared albedo-only material for the body
    private static Material chromeMaterial; // chrome variant (renderers named "Chrome")

    public const float ImportedHeight = 1.9f; // height of the model as imported

    /// <summary>
    /// Applies the Pepsiman model to a body prefab: swaps every renderer under the
    /// model root for the mesh + material from the asset bundle, resizes the model,
    /// collider and camera to the configured height, sets up item displays and skins.
    /// </summary>
    public static void Apply(GameObject bodyPrefab)
    {
        // The bundle is read from an AssetBundles folder beside the plugin's own file.
        var bundlePath = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "AssetBundles", BundleName);
        if (!File.Exists(bundlePath))
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] no asset bundle at " + bundlePath + " - using placeholder model");
            // On any early return here the body keeps its own model, collider and skins.
            return;
        }
        bundle = AssetBundle.LoadFromFile(bundlePath);
        if (!bundle)
        {
            PepsimanPlugin.Log.LogError("[Pepsiman] failed to load asset bundle");
            return;
        }

        var prefab = bundle.LoadAsset<GameObject>("PepsimanModel");
        if (!prefab)
        {
            PepsimanPlugin.Log.LogError("[Pepsiman] PepsimanModel not in bundle");
            return;
        }

        var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
        var modelRoot = modelLocator.modelTransform;

        Swap(modelRoot, prefab, "PepsimanVisual");
        // Swap runs first so the new visual is scaled along with the model root.
        ScaleBody(bodyPrefab, modelRoot);

        var visual = modelRoot.Find("PepsimanVisual");
        var visualObject = visual.gameObject;
        visualObject.AddComponent<PepsimanMod.Components.FizzMuscle>();
        visualObject.AddComponent<PepsimanMod.Components.PepsimanChain>();
        visualObject.AddComponent<PepsimanMod.Components.PepsimanAnimator>();

        // Runs after ScaleBody, so the anchor frames and scales read the final sizes.
        ItemDisplays.Setup(modelRoot, visual);

        // replace the skin controller the body came with by our own
        var oldController = modelRoot.GetComponent<ModelSkinController>();
        if (oldController)
        {
            // Destroyed immediately so it is gone before CreateDefaultSkin adds the new controller
            // in this same call.
            Object.DestroyImmediate(oldController);
        }

        CreateDefaultSkin(modelRoot);
    }

    /// <summary>
    /// Swaps the Pepsiman mesh onto an auto-generated display prefab (lobby/figure).
    /// </summary>
    public static void ApplyDisplay(GameObject display)
    {
        // Depends on Apply having loaded the bundle. Before that, or if loading failed, the
        // display is left as it is.
        if (!bundle)
        {
            return;
        }
        var prefab = bundle.LoadAsset<GameObject>("PepsimanModel");
        if (!prefab)
        {
            return;
        }
        Swap(display.transform, prefab, "PepsimanDisplayVisual");

        var model = display.transform.Find("PepsimanDisplayVisual");
        if (model)
        {
            // Same factor as ScaleBody, so the display matches the body's height.
            model.localScale = Vector3.one * (PepsimanPlugin.ModelHeight / ImportedHeight);
            model.gameObject.AddComponent<PepsimanMod.Components.PepsimanAnimator>();
            model.gameObject.AddComponent<PepsimanMod.Components.PepsimanChain>();
        }

        // The search includes inactive objects, and only the first controller found is removed.
        var copyController = display.GetComponentInChildren<ModelSkinController>(true);
        if (copyController)
        {
            Object.DestroyImmediate(copyController);
        }
    }

    public static Material SuitMaterial
    {
        get { return BodyMaterial; }
    }

    public static Material ChromeMaterial
    {
        get
        {
            // Built once on first use and shared by every chrome renderer. The bundle must already
            // be loaded.
            if (!chromeMaterial)
            {
                chromeMaterial = Art.MakeTexturedMaterial(bundle.LoadAsset<Texture2D>("texPepsimanAlbedo"), null, Art.Shine.Chrome);
            }
            return chromeMaterial;
        }
    }

    /// <summary>
    /// Resizes the whole body to the configured height: the model, the capsule, the
    /// aim origin and the camera pivot.
    /// </summary>
    private static void ScaleBody(GameObject bodyPrefab, Transform model)
    {
        var scale = PepsimanPlugin.ModelHeight / ImportedHeight;
        model.localScale = Vector3.one * scale;

        var capsule = bodyPrefab.GetComponent<CapsuleCollider>();
        // Stays 0 without a capsule, which leaves the aim origin and camera pivot where they were.
        var lift = 0f;
        if (capsule)
        {
            // keep the bottom of the capsule where it was
            lift = capsule.height * (scale - 1f);
            capsule.height *= scale;
            capsule.center += Vector3.up * (lift * 0.5f);
            // The radius grows with the square root of the scale and is capped at 0.8, so 0.5 at
            // scale 1.5 becomes about 0.61.
            capsule.radius = Mathf.Min(0.8f, capsule.radius * Mathf.Sqrt(scale));
        }

        var body = bodyPrefab.GetComponent<CharacterBody>();
        if (body && body.aimOriginTransform)
        {
            body.aimOriginTransform.localPosition += Vector3.up * (lift * 0.9f);
        }
        var cameraParams = bodyPrefab.GetComponent<CameraTargetParams>();
        if (cameraParams && cameraParams.cameraPivotTransform)
        {
            cameraParams.cameraPivotTransform.localPosition += Vector3.up * (lift * 0.9f);
        }
        PepsimanPlugin.Log.LogInfo("[Pepsiman] body scaled x" + scale.ToString("F2") + " (height " + PepsimanPlugin.ModelHeight.ToString("F2") + " m, capsule +" + lift.ToString("F2") + ")");
    }

    /// <summary>
    /// Registers the default skin and, when the bundle has the classic texture, the
    /// original skin behind its unlockable.
    /// </summary>
    private static void CreateDefaultSkin(Transform modelRoot)
    {
        var characterModel = modelRoot.GetComponent<CharacterModel>();
        if (!characterModel)
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] no CharacterModel on the body model, skipping default skin");
            return;
        }

        LanguageAPI.Add("PEPSIMAN_SKIN_ORIGINAL", "Original");
        var skins = new List<SkinDef>();
        // Each skin gets its own clone of the renderer infos, so setting materials on one skin
        // leaves baseRendererInfos and the other skin untouched.
        skins.Add(MakeSkin(modelRoot, "skinPepsimanDefault", "PEPSIMAN_SKIN_DEFAULT", Art.Icon("icoSkinDefault", Color.white),
            (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone(), null));

        // the original skin: the classic texture with the chrome shine on every renderer
        var classic = bundle ? bundle.LoadAsset<Texture2D>("texPepsimanClassicAlbedo") : null;
        if (classic)
        {
            var originalMaterial = Art.MakeTexturedMaterial(classic, null, Art.Shine.Chrome);
            originalMaterial.name = "matPepsimanOriginal";
            var infos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i].defaultMaterial = originalMaterial;
            }
            skins.Add(MakeSkin(modelRoot, "skinPepsimanOriginal", "PEPSIMAN_SKIN_ORIGINAL", Art.Icon("icoSkinOriginal", Color.white), infos, FindUnlockable()));
        }
        else
        {
            PepsimanPlugin.Log.LogInfo("[Pepsiman] no classic texture in the bundle: only the default skin");
        }

        // The default skin is always first, at index 0.
        modelRoot.gameObject.AddComponent<ModelSkinController>().skins = skins.ToArray();
        PepsimanPlugin.Log.LogInfo("[Pepsiman] skins registered: " + string.Join(", ", skins.ConvertAll(x => x.name)));
    }

    /// <summary>
    /// Every skin built by MakeSkin is appended here, across all calls.
    /// </summary>
    internal static readonly List<SkinDef> skinDefs = new List<SkinDef>();

    /// <summary>
    /// A skin over the model root with its own params, no base skins and an optional
    /// unlockable.
    /// </summary>
    private static SkinDef MakeSkin(Transform modelRoot, string skinName, string nameToken, Sprite icon, CharacterModel.RendererInfo[] infos, UnlockableDef unlock)
    {
        var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
        skinParams.name = skinName + "Params";
        skinParams.rendererInfos = infos;

        var skin = ScriptableObject.CreateInstance<SkinDef>();
        skin.name = skinName;
        skin.nameToken = nameToken;
        skin.icon = icon;
        skin.rootObject = modelRoot.gameObject;
        skin.baseSkins = new SkinDef[0];
        skin.skinDefParams = skinParams;
        // With no unlockable the skin is available from the start.
        if (unlock)
        {
            skin.unlockableDef = unlock;
        }
        skinDefs.Add(skin);
        return skin;
    }

    /// <summary>
    /// Looks up the original skin's unlockable, if the Unlocks module defines one.
    /// </summary>
    private static UnlockableDef FindUnlockable()
    {
        try
        {
            // Found by reflection, so a missing Unlocks type or field yields null instead of a
            // load failure.
            var asm = typeof(ModelSwap).Assembly;
            var unlocksType = asm.GetType("PepsimanMod.Modules.Unlocks");
            var field = unlocksType?.GetField("OriginalSkinUnlockable");
            var found = field?.GetValue(null) as UnlockableDef;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] original skin unlock: " + (found ? found.cachedName : "none (skin is unlocked from the start)"));
            return found;
        }
        catch (System.Exception e)
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] unlock lookup failed: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Material for the body: albedo-only, with the suit shine.
    /// </summary>
    public static Material BodyMaterial
    {
        get
        {
            if (!material)
            {
                material = Art.MakeTexturedMaterial(bundle.LoadAsset<Texture2D>("texPepsimanAlbedo"), null, Art.Shine.Suit);
            }
            return material;
        }
    }

    /// <summary>
    /// Instantiates the Pepsiman model under root, gives its renderers the suit or chrome
    /// material, destroys every other renderer under root and points CharacterModel /
    /// DitherModel at the new renderers.
    /// </summary>
    private static SkinnedMeshRenderer Swap(Transform root, GameObject modelPrefab, string name)
    {
        var visual = Object.Instantiate(modelPrefab, root);
        visual.name = name;
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        SkinnedMeshRenderer first = null;

        var infos = new List<CharacterModel.RendererInfo>();
        var renderers = new List<Renderer>();
        foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
        {
            // Case-insensitive substring match on the renderer's own name.
            var mat = r.name.IndexOf("Chrome", System.StringComparison.OrdinalIgnoreCase) >= 0 ? ChromeMaterial : SuitMaterial;
            r.sharedMaterial = mat;
            r.forceRenderingOff = false;
            // Stays null until a skinned renderer turns up, so the first skinned renderer is
            // returned rather than simply the first renderer.
            if (!first)
            {
                first = r as SkinnedMeshRenderer;
            }
            renderers.Add(r);
            infos.Add(new CharacterModel.RendererInfo
            {
                renderer = r,
                defaultMaterial = mat,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false,
                hideOnDeath = false,
            });
        }

        // keep only the renderers the fresh instance brought
        int removed = 0;
        // Runs after the new renderers are listed. Every renderer outside the fresh instance,
        // including one on root itself, is destroyed, while its GameObject stays.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.transform.IsChildOf(visual.transform))
            {
                Object.DestroyImmediate(r);
                removed++;
            }
        }

        var characterModel = root.GetComponentInChildren<CharacterModel>(true);
        // If the model brought no renderers, the existing lists are kept.
        if (characterModel && infos.Count > 0)
        {
            characterModel.baseRendererInfos = infos.ToArray();
        }
        var dither = root.GetComponentInChildren<DitherModel>(true);
        if (dither && renderers.Count > 0)
        {
            dither.renderers = renderers.ToArray();
        }

        PepsimanPlugin.Log.LogInfo("[Pepsiman] model swap on " + root.name + ": removed " + removed + " renderers, CharacterModel=" + (characterModel != null) + ", DitherModel=" + (dither != null));
        return first;
    }
}
