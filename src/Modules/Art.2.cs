/*
 * Produces sprites and materials at runtime. MakeSprite paints a striped disc used as the fallback
 * whenever Icon cannot find a texture in ModelSwap's asset bundle. MakeMaterial is the base for
 * every material: it clones a game material that is loaded once through Addressables and cached,
 * then clears that material's maps, cutout and blending. LineMaterial and MakeTexturedMaterial
 * each start from MakeMaterial and then override some of its settings, so their order of steps
 * matters. ApplyShine's gloss values come from the plugin's config file.
 */
using UnityEngine;

namespace PepsimanMod.Modules
{
    public static class Art
    {
        /// <summary>
        /// Cached clone source, filled lazily by MakeMaterial. It stays null if loading fails, in
        /// which case the next call tries again.
        /// </summary>
        private static Material baseMaterial;
        private static Material pepsimanMaterial;

        /// <summary>
        /// Draws a 64×64 disc of radius 31 around the centre (32,32), leaving the corners
        /// transparent. Inside the disc, v = dy + dx·0.25 picks the colour: |v| &lt; 6 gives the
        /// slanted bottom stripe, v &lt; -6 gives pepsiRed, and anything else gives top. For
        /// example, the pixel (32,32) has v = 0 and gets the stripe, (32,10) has v = -22 and gets
        /// red, and (32,50) has v = 18 and gets top.
        /// </summary>
        public static Sprite MakeSprite(Color top, Color bottom)
        {
            int s = 64;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = x - s / 2f, dy = y - s / 2f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = new Color(0, 0, 0, 0);
                    if (r < s / 2f - 1)
                    {
                        c = top;
                        if (Mathf.Abs((dy + dx * 0.25f)) < 6f) c = bottom;        // stripe
                        else if ((dy + dx * 0.25f) < -6f) c = StaticValues.pepsiRed;
                    }
                    t.SetPixel(x, y, c);
                }
            }
            // Apply uploads the pixels set in the loop. Without this call the sprite would not
            // show the painted colours.
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Skill-icon sprite by asset name from the asset bundle, or a generated fallback.</summary>
        public static Sprite Icon(string name, Color fallbackAccent)
        {
            // t stays null when the bundle is not loaded or has no texture of that name. Either
            // case falls through to the generated icon.
            Texture2D t = ModelSwap.bundle ? ModelSwap.bundle.LoadAsset<Texture2D>(name) : null;
            if (t) return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            return MakeSprite(StaticValues.pepsiBlue, fallbackAccent);
        }

        /// <summary>Material that turns its mesh into a flat, EMISSIVE colour band.</summary>
        public static Material LineMaterial(Color color)
        {
            // Starting from matte black means the colour seen comes mostly from the emission that
            // SetLineColor sets next.
            Material m = MakeMaterial(Color.black);          // base matte black
            SetLineColor(m, color);
            return m;
        }

        /// <summary>Re-colours a line material's glow.</summary>
        public static void SetLineColor(Material m, Color c)
        {
            if (!m) return;
            // The base colour is dimmed to 30% and the full colour goes to emission. For c = (1,
            // 0.5, 0), _Color becomes (0.3, 0.15, 0, 1). _EmPower 2.5 overrides the 0 that
            // MakeMaterial set.
            m.SetColor("_Color", new Color(c.r * 0.3f, c.g * 0.3f, c.b * 0.3f, 1f));
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", c);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 2.5f);
        }

        public enum Shine { Default, Suit, Chrome }

        /// <summary>Gloss for the suit and chrome parts via the shader's specular settings
        /// (_ForceSpecOn, _SpecularStrength, _SpecularExponent, _Smoothness). Values come from the BepInEx config.</summary>
        private static void ApplyShine(Material m, Shine shine)
        {
            // Default leaves MakeMaterial's settings as they are: specular forcing off and
            // strength 0.3.
            if (shine == Shine.Default) return;
            bool chrome = shine == Shine.Chrome;
            var cfg = PepsimanPlugin.instance.Config;
            string sec = "Shine", key = chrome ? "Chrome" : "Suit";
            // Bind creates each entry with its default value if it is missing, under keys such as
            // "SuitStrength" or "ChromeExponent". User values are clamped below, so a suit
            // exponent of 50 ends up as 20.
            float strength  = cfg.Bind(sec, key + "Strength",  1f,                            key + " specular strength (0-1)").Value;
            float exponent  = cfg.Bind(sec, key + "Exponent",  chrome ? 18f : 10f,            key + " specular exponent (0.1-20, higher = tighter, glossier highlight)").Value;
            float smooth    = cfg.Bind(sec, key + "Smoothness", chrome ? 1f : 0.95f,          key + " smoothness (0-1)").Value;
            if (m.HasProperty("_ForceSpecOn")) m.SetFloat("_ForceSpecOn", 1f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", Mathf.Clamp01(strength));
            if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", Mathf.Clamp(exponent, 0.1f, 20f));
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", Mathf.Clamp01(smooth));
            if (m.HasProperty("_SecondarySmoothness")) m.SetFloat("_SecondarySmoothness", Mathf.Clamp01(smooth));
        }

        /// <summary>Logs a shader's properties.</summary>
        private static void DumpShader(Shader sh)
        {
            // Writes one log line listing each property as name(type). Range properties also get
            // their limits, which shows which of the names set elsewhere in this file exist on the
            // shader.
            var sb = new System.Text.StringBuilder("[Pepsiman] shader " + sh.name + " props:");
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                sb.Append(' ').Append(sh.GetPropertyName(i)).Append('(').Append(sh.GetPropertyType(i));
                if (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Range)
                {
                    Vector2 r = sh.GetPropertyRangeLimits(i);
                    sb.Append(' ').Append(r.x).Append("..").Append(r.y);
                }
                sb.Append(')');
            }
            PepsimanPlugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>Opaque material with the given albedo, optional normal map and shine.</summary>
        public static Material MakeTexturedMaterial(Texture albedo, Texture normal = null, Shine shine = Shine.Default)
        {
            // The material starts white, and shine runs after MakeMaterial so that its specular
            // values replace the ones MakeMaterial stripped.
            Material m = MakeMaterial(Color.white);
            ApplyShine(m, shine);
            m.mainTexture = albedo;
            // The normal map is applied only when one is given and the shader has a _NormalTex
            // slot. Otherwise it is silently skipped.
            if (normal && m.HasProperty("_NormalTex"))
            {
                m.SetTexture("_NormalTex", normal);
                if (m.HasProperty("_NormalStrength")) m.SetFloat("_NormalStrength", 1f);
            }
            return m;
        }

        /// <summary>Clones the commando's own material, then strips its maps, cutout and blending
        /// so it stays plainly visible and opaque.</summary>
        public static Material MakeMaterial(Color color)
        {
            // If loading fails, the material falls back to Unity's error shader, and every later
            // call attempts the load again.
            if (!baseMaterial) baseMaterial = FindBaseMaterial();
            Material m = baseMaterial ? new Material(baseMaterial) : new Material(Shader.Find("Hidden/InternalErrorShader"));
            m.name = "matPepsiman";
            // Alpha is forced to 1 so that a translucent colour passed in cannot make the material
            // see-through.
            color.a = 1f;
            m.SetColor("_Color", color);
            m.mainTexture = null;
            // 2000 is Unity's geometry (opaque) render queue.
            m.renderQueue = 2000;                 // opaque
            m.SetOverrideTag("RenderType", "Opaque");
            foreach (string tex in new[] { "_NormalTex", "_EmTex", "_FlowHeightmap", "_SnowTex" })
                if (m.HasProperty(tex)) m.SetTexture(tex, null);            // no leftover maps
            // No emission, fresnel boost, cutout or blend; low specular -> opaque and visible.
            foreach (string prop in new[] { "_EmPower", "_Cutoff", "_EnableCutout", "_FresnelBoost", "_BlendOn", "_ForceSpecOn", "_SpecularStrength" })
                if (m.HasProperty(prop)) m.SetFloat(prop, prop == "_SpecularStrength" ? 0.3f : 0f);
            // These keywords are disabled so that no cutout or blending variant of the cloned
            // shader stays active.
            foreach (string kw in new[] { "CUTOUT", "ALPHATEST_ON", "_ALPHABLEND_ON", "FADE" }) m.DisableKeyword(kw);
            return m;
        }

        /// <summary>Loads the commando's material to clone.</summary>
        private static Material FindBaseMaterial()
        {
            Material src = null;
            try
            {
                // WaitForCompletion blocks until the asset is loaded. Any exception is caught and
                // logged, and the method then returns null.
                src = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.Material>(
                    RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Commando.matCommandoDualies_mat).WaitForCompletion();
            }
            catch (System.Exception ex) { PepsimanPlugin.Log.LogWarning("[Pepsiman] could not load matCommandoDualies: " + ex.Message); }
            // Logging the shader's properties and render queue records what the clone inherits
            // from this material.
            if (src) DumpShader(src.shader);
            if (src) PepsimanPlugin.Log.LogInfo("[Pepsiman] base material = " + src.name + " (" + src.shader.name + ", queue " + src.renderQueue + ")");
            else PepsimanPlugin.Log.LogWarning("[Pepsiman] no base material available");
            return src;
        }

    }
}
