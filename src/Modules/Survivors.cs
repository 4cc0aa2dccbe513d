/*
 * Registers the survivor with the game. It builds a SurvivorDef around the prefabs held by
 * Prefabs, points the body's Body state machine at the custom main state, and adds skins to both
 * the in-game body and the lobby display. Three startup routines are then hooked onto
 * RoR2Application.onLoad. Both skin paths go through MakeSkin, which clones the model's base
 * renderer infos and, when given a texture, swaps in new suit and chrome materials. RivalSkins
 * feeds both paths: a rival is skipped wherever its texture is missing from ModelSwap.bundle, and
 * every SkinDef made is also added to ModelSwap.skinDefs.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Survivors
    {
        // rival skins: bundle texture, skin def name, language token, display name, icon, chrome body suits
        static readonly (string tex, string skin, string token, string name, string icon, bool allChrome)[] RivalSkins =
        {
            ("texPepsimanDrPepperAlbedo", "skinPepsimanDrPepper", "PEPSIMAN_SKIN_DRPEPPER", "Dr Pepper", "icoSkinDrPepper", false),
            ("texPepsimanCocaColaAlbedo", "skinPepsimanCocaCola", "PEPSIMAN_SKIN_COCACOLA", "Coca-Cola", "icoSkinCocaCola", false)
        };

        public static void Register()
        {
            // Register reads Prefabs.bodyPrefab and Prefabs.displayPrefab, so both must already be
            // built when it runs.
            SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.bodyPrefab = Prefabs.bodyPrefab;
            def.displayPrefab = Prefabs.displayPrefab;
            def.primaryColor = StaticValues.pepsiBlue;
            def.cachedName = "Pepsiman";
            def.displayNameToken = "PEPSIMAN_NAME";
            def.descriptionToken = "PEPSIMAN_DESCRIPTION";
            def.outroFlavorToken = "PEPSIMAN_OUTRO_FLAVOR";
            def.mainEndingEscapeFailureFlavorToken = "PEPSIMAN_OUTRO_FAILURE";
            def.desiredSortPosition = 100f;
            def.name = "Pepsiman";

            Prefabs.survivorDefinitions.Add(def);

            // the Body state machine idles into the custom main state
            foreach (EntityStateMachine esm in Prefabs.bodyPrefab.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body")
                    esm.mainStateType = new SerializableEntityStateType(typeof(States.PepsimanMain));

            // Body skins are added first, then display skins. Each method logs and returns on its
            // own when its inputs are missing, so one can be skipped while the other runs.
            AddRivalSkins();
            AddDisplaySkins();

            // onLoad handlers run after the game finishes loading, so these routines can rely on
            // catalogs such as BodyCatalog and SkinCatalog, which SkinTest uses.
            RoR2Application.onLoad += CommandRegistry.Register;
            RoR2Application.onLoad += SkinTest.Begin; // flag-gated
            RoR2Application.onLoad += PlayTest.Begin;
        }

        // a skin for either controller (lobby display or in-game body)
        static SkinDef MakeSkin(Transform root, CharacterModel cm, string skin, string token, string name,
            string icon, Texture2D albedo, bool allChrome)
        {
            // RendererInfo is a struct, so the cloned array holds copies. Setting defaultMaterial
            // below changes the skin's array and leaves cm.baseRendererInfos as it was.
            CharacterModel.RendererInfo[] info = (CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone();
            // With a null albedo the clone keeps the model's base materials. This is how the
            // Default display skin is built.
            if (albedo)
            {
                // renderers named Chrome get the chrome material, the rest the suit
                Material suit = Art.MakeTexturedMaterial(albedo, null, allChrome ? Art.Shine.Chrome : Art.Shine.Matte);
                // With allChrome, suit and chrome are the same material, so the second name
                // assignment wins. For example, skinPepsimanClassic... names: with skin
                // skinPepsimanDrPepper, Substring(4) gives PepsimanDrPepper, so the materials
                // become matPepsimanDrPepperSuit and matPepsimanDrPepperChrome.
                Material chrome = allChrome ? suit : Art.MakeTexturedMaterial(albedo, null, Art.Shine.Chrome);
                suit.name = "mat" + skin.Substring(4) + "Suit";
                chrome.name = "mat" + skin.Substring(4) + "Chrome";
                // Renderers with Chrome anywhere in their name, in any case, get the chrome
                // material. Every other renderer, including a null one, gets the suit.
                for (int i = 0; i < info.Length; i++)
                    info[i].defaultMaterial = info[i].renderer && info[i].renderer.name
                        .IndexOf("Chrome", System.StringComparison.OrdinalIgnoreCase) >= 0 ? chrome : suit;
            }
            // The body and display versions of a rival both register the same token with the same
            // text.
            LanguageAPI.Add(token, name);

            SkinDefParams p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.name = skin + "Params";
            p.rendererInfos = info;
            // rootObject is the model root passed in. That is the model transform for body skins
            // and the display prefab's own transform for lobby skins.
            SkinDef result = ScriptableObject.CreateInstance<SkinDef>();
            result.name = skin;
            result.nameToken = token;
            result.icon = Art.Icon(icon, Color.white);
            result.rootObject = root.gameObject;
            result.baseSkins = new SkinDef[] { };
            result.skinDefParams = p;
            return result;
        }

        /// <summary>
        /// Rival skins are appended after the body's existing skins, so existing indices keep their
        /// positions. For example, with two existing skins, Dr Pepper becomes index 2 and Coca-Cola
        /// index 3, or Coca-Cola becomes index 2 if the Dr Pepper texture is missing.
        /// </summary>
        static void AddRivalSkins()
        {
            AssetBundle b = ModelSwap.bundle;
            ModelLocator loc = Prefabs.bodyPrefab.GetComponent<ModelLocator>();
            Transform model = loc ? loc.modelTransform : null;
            ModelSkinController msc = model ? model.GetComponent<ModelSkinController>() : null;
            CharacterModel cm = model ? model.GetComponent<CharacterModel>() : null;
            if (!b || !msc || !cm) { PepsimanPlugin.Log.LogInfo("[Pepsiman] rival skins skipped (no bundle / skin controller)"); return; }

            System.Collections.Generic.List<SkinDef> skins = new System.Collections.Generic.List<SkinDef>(msc.skins);
            foreach (var rival in RivalSkins)
            {
                Texture2D tex = b.LoadAsset<Texture2D>(rival.tex);
                if (!tex) { PepsimanPlugin.Log.LogInfo("[Pepsiman] skin " + rival.skin + " skipped: " + rival.tex + " not in the bundle"); continue; }
                SkinDef def = MakeSkin(model, cm, rival.skin, rival.token, rival.name, rival.icon, tex, rival.allChrome);
                ModelSwap.skinDefs.Add(def); // keep a reference
                skins.Add(def);
            }
            // The whole array is replaced once, after every rival has been tried.
            msc.skins = skins.ToArray();
            PepsimanPlugin.Log.LogInfo("[Pepsiman] body skins: " + string.Join(", ", skins.ConvertAll(x => x.name)));
        }

        // the lobby display needs its own skin controller and skin array
        static void AddDisplaySkins()
        {
            // The display order is Default at index 0, then Original if its texture loads, then
            // each rival whose texture loads. A missing texture therefore shifts every later index
            // down by one.
            AssetBundle b = ModelSwap.bundle;
            GameObject d = Prefabs.displayPrefab;
            CharacterModel cm = d ? d.GetComponentInChildren<CharacterModel>(true) : null;
            if (!b || !cm || cm.baseRendererInfos == null || cm.baseRendererInfos.Length == 0)
            { PepsimanPlugin.Log.LogInfo("[Pepsiman] display skins skipped (no bundle / display model)"); return; }

            Transform root = d.transform;
            System.Collections.Generic.List<SkinDef> skins = new System.Collections.Generic.List<SkinDef>();
            skins.Add(MakeSkin(root, cm, "skinPepsimanDefaultDisplay", "PEPSIMAN_SKIN_DEFAULT", "Default", "icoSkinDefault", null, false));

            Texture2D classic = b.LoadAsset<Texture2D>("texPepsimanClassicAlbedo");
            // Original passes allChrome as true, so every renderer gets the same chrome-shine
            // material.
            if (classic) skins.Add(MakeSkin(root, cm, "skinPepsimanOriginalDisplay", "PEPSIMAN_SKIN_ORIGINAL", "Original", "icoSkinOriginal", classic, true));

            foreach (var rival in RivalSkins)
            {
                Texture2D tex = b.LoadAsset<Texture2D>(rival.tex);
                if (tex) skins.Add(MakeSkin(root, cm, rival.skin + "Display", rival.token, rival.name, rival.icon, tex, rival.allChrome));
            }
            foreach (SkinDef def in skins) ModelSwap.skinDefs.Add(def);

            // An existing controller on the display root is reused if present, otherwise one is
            // added. characterModel is set to the CharacterModel found among the children, which
            // may sit on a child object.
            ModelSkinController msc = root.GetComponent<ModelSkinController>();
            if (!msc) msc = root.gameObject.AddComponent<ModelSkinController>();
            msc.characterModel = cm;
            msc.skins = skins.ToArray();
            PepsimanPlugin.Log.LogInfo("[Pepsiman] display skins: " + string.Join(", ", skins.ConvertAll(x => x.name)));
        }
    }
}
