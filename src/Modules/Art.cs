/*
 * Creates sprites and materials at runtime. Every material starts in MakeMaterial. MakeMaterial
 * copies one base material, which it loads once through Addressables and keeps in baseMaterial,
 * then clears its textures, emission, cutout and blending to leave a plain opaque colour.
 * LineMaterial adds a dimmed colour with emission on top of that, and MakeTexturedMaterial adds an
 * albedo texture, an optional normal map and an optional shine preset whose settings come from the
 * config file. Sprites use a texture from ModelSwap.bundle when one is found, and otherwise a
 * 64x64 can drawn pixel by pixel.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace PepsimanMod.Modules
{
    public static class Art
    {
        /// <summary>
        /// Stays null until the first MakeMaterial call. If loading fails, it stays null and every
        /// later call tries to load it again.
        /// </summary>
        private static Material baseMaterial;

        private static Material pepsimanMaterial;
        // Round can sprite with a diagonal wavy band and a red wedge on top.
        public static Sprite MakeSprite(Color can, Color band)
        {
            // No mipmaps are made. Each pixel's distance r from the centre (32,32) decides what it
            // shows: pixels with r below 31 form the can disc, and all others stay fully
            // transparent.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++) {
                for (int x = 0; x < 64; x++) {
                    float dx = x - 32f;
                    float dy = y - 32f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = new Color(0f, 0f, 0f, 0f);
                    if (r < 31f) {
                        c = can;
                        // wavy band
                        if (Mathf.Abs((dy + dx * 0.25f)) < 6f) {
                            c = band;
                        }
                        // red wedge on one side of the band
                        else if ((dy + dx * 0.25f) < -6f) {
                            c = StaticValues.pepsiRed;
                        }
                    }
                    texture.SetPixel(x, y, c);
                }
            }
            // Apply copies the SetPixel changes to the GPU texture. Without it, the sprite would
            // not show the drawn pixels.
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;
            // The pivot is placed at the centre of the 64x64 image.
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        // Icon built from the bundle's own texture. Falls back to a flat-color MakeSprite if the lookup misses.
        public static Sprite Icon(string name, Color fallbackAccent)
        {
            // Unity's object truth test treats a missing bundle, or a name it doesn't have, as no
            // texture. In that case the code falls through to the drawn fallback.
            Texture2D t = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<Texture2D>(name) : null;
            if (t) {
                return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            // The fallback always draws the can in pepsiBlue. Only the band colour changes from
            // one call to another.
            return MakeSprite(StaticValues.pepsiBlue, fallbackAccent);
        }
        public static Material LineMaterial(Color color)
        {
            // Starts from black and leaves the colouring to SetLineColor.
            Material m = MakeMaterial(Color.black);
            SetLineColor(m, color);
            return m;
        }

        public static void SetLineColor(Material m, Color c)
        {
            // A null or destroyed material is ignored without an error.
            if (!m)
            {
                return;
            }
            // The base colour is dimmed to 30% and its alpha set to 1, while the emission gets the
            // full colour. For example, c=(1,0.5,0) gives _Color (0.3,0.15,0,1) and _EmColor
            // (1,0.5,0), at emission power 2.5.
            m.SetColor("_Color", new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 1f));
            if (m.HasProperty("_EmColor")) {
                m.SetColor("_EmColor", c);
            }
            if (m.HasProperty("_EmPower")) {
                m.SetFloat("_EmPower", 2.5f);
            }
        }
        public enum Shine { Default, Suit, Chrome, Matte }

        // Albedo + normal + Shine, the textured equivalent of MakeMaterial.
        public static Material MakeTexturedMaterial(Texture albedo, Texture normal = null,
            Shine shine = Shine.Default)
        {
            // The colour is white so the albedo texture shows without a tint.
            Material m = MakeMaterial(Color.white);
            ApplyShine(m, shine);
            m.mainTexture = albedo;
            // The normal map is set only when one is passed in and the shader has a _NormalTex
            // slot.
            if (normal && m.HasProperty("_NormalTex"))
            {
                m.SetTexture("_NormalTex", normal);
                if (m.HasProperty("_NormalStrength")) {
                    m.SetFloat("_NormalStrength", 1f);
                }
            }
            return m;
        }

        public static Material MakeMaterial(Color color)
        {
            if (!baseMaterial) {
                baseMaterial = FindBaseMaterial();
            }
            // If the base material could not be loaded, the copy uses Unity's error shader
            // instead.
            Material m = baseMaterial ? new Material(baseMaterial) : new Material(Shader.Find("Hidden/InternalErrorShader"));
            m.name = "matPepsiman";
            color.a = 1f;
            m.SetColor("_Color", color);
            m.mainTexture = null;
            // The Geometry queue and the Opaque tag make the copy render as opaque, whatever the
            // base material used.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            m.SetOverrideTag("RenderType", "Opaque");
            foreach (string tex in new[] { "_NormalTex", "_EmTex", "_FlowHeightmap", "_SnowTex" })
            {
                if (m.HasProperty(tex)) {
                    m.SetTexture(tex, null);
                }
            }
            foreach (string prop in new[] { "_EmPower", "_Cutoff", "_EnableCutout", "_FresnelBoost", "_BlendOn", "_ForceSpecOn", "_SpecularStrength" })
            {
                if (m.HasProperty(prop)) {
                    // Every listed float is set to zero except _SpecularStrength, which becomes
                    // 0.3. The result is a faint specular with no emission, cutout or blending.
                    // ApplyShine may later raise _ForceSpecOn and _SpecularStrength.
                    m.SetFloat(prop, (prop == "_SpecularStrength") ? 0.3f : 0f);
                }
            }
            foreach (string kw in new[] { "CUTOUT", "ALPHATEST_ON", "_ALPHABLEND_ON", "FADE" }) {
                m.DisableKeyword(kw);
            }
            return m;
        }

        // Default and Matte leave the material as MakeMaterial set it up, with no forced shine.
        private static void ApplyShine(Material m, Shine shine)
        {
            // Default and Matte return here, before any config entries are bound.
            if (shine == Shine.Default || shine == Shine.Matte) {
                return;
            }
            bool chrome = shine == Shine.Chrome;
            string section = "Shine";
            string kind = chrome ? "Chrome" : "Suit";
            // PepsimanPlugin.instance must already be set. The entries go in the "Shine" section
            // under names like ChromeStrength or SuitExponent, and their defaults are 18/1 for
            // chrome and 10/0.95 for suit. Values are clamped when applied, so an exponent of 30
            // in the config is used as 20.
            ConfigFile cfg = PepsimanPlugin.instance.Config;
            float strength = cfg.Bind(section, kind + "Strength", 1f, kind + " specular strength (0-1)").Value;
            float exponent = cfg.Bind(section, kind + "Exponent", chrome ? 18f : 10f, kind + " specular exponent (0.1-20, higher = tighter, glossier highlight)").Value;
            float smooth = cfg.Bind(section, kind + "Smoothness", chrome ? 1f : 0.95f, kind + " smoothness (0-1)").Value;
            if (m.HasProperty("_ForceSpecOn")) {
                m.SetFloat("_ForceSpecOn", 1f);
            }
            if (m.HasProperty("_SpecularStrength")) {
                m.SetFloat("_SpecularStrength", Mathf.Clamp01(strength));
            }
            if (m.HasProperty("_SpecularExponent")) {
                m.SetFloat("_SpecularExponent", Mathf.Clamp(exponent, 0.1f, 20f));
            }
            if (m.HasProperty("_Smoothness")) {
                m.SetFloat("_Smoothness", Mathf.Clamp01(smooth));
            }
            if (m.HasProperty("_SecondarySmoothness")) {
                m.SetFloat("_SecondarySmoothness", Mathf.Clamp01(smooth));
            }
        }

        /// <summary>
        /// Writes one log line listing each shader property with its type, and min..max for Range
        /// properties.
        /// </summary>
        private static void DumpShader(Shader sh)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[Pepsiman] shader " + sh.name + " props:");
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                sb.Append(' ').Append(sh.GetPropertyName(i)).Append('(').Append(sh.GetPropertyType(i));
                if (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Range)
                {
                    Vector2 lim = sh.GetPropertyRangeLimits(i);
                    sb.Append(' ').Append(lim.x).Append("..").Append(lim.y);
                }
                sb.Append(')');
            }
            PepsimanPlugin.Log.LogInfo(sb.ToString());
        }
        private static Material FindBaseMaterial()
        {
            Material original = null;
            try
            {
                // WaitForCompletion blocks until the asset has loaded. Any exception is logged as
                // a warning, and null is returned.
                original = Addressables.LoadAssetAsync<Material>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Commando.matCommandoDualies_mat).WaitForCompletion();
            }
            catch (System.Exception ex)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] could not load matCommandoDualies: " + ex.Message);
            }
            // Because the result is cached, the shader dump and info log appear only once, unless
            // loading keeps failing.
            if (original) {
                DumpShader(original.shader);
            }

            if (original)
            {
                PepsimanPlugin.Log.LogInfo("[Pepsiman] base material = " + original.name + " (" + original.shader.name + ", queue " + original.renderQueue + ")");
            }
            else
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] no base material available");
            }
            return original;
        }
    }
}
