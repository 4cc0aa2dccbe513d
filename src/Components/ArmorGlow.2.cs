/*
 * Shows a blue aura on a character while it has either the armored or the pepsiRush buff. Awake
 * creates a disabled point light as a child, and Update polls the two buffs each frame, calling
 * Begin or End only when that state changes, so setup and teardown run once per transition. Begin
 * turns on the light, attaches a material overlay to the model and spawns a one-shot effect. End
 * turns off the light and removes the overlay, and OnDestroy runs End if the aura is still active.
 * The overlay material is looked up once and cached in static fields shared by every instance.
 */
using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace PepsimanMod.Components
{
    // Blue aura around Pepsiman while Armored or in Pepsi Rush: a pulsing
    // point light plus a material overlay on the character model.
    public class ArmorGlow : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; materialTried makes the lookup run only once per process, even
        /// when it ends with the generated fallback.
        /// </summary>
        static Material overlayMaterial;
        static bool materialTried;

        CharacterBody body;
        CharacterModel model;
        TemporaryOverlayInstance overlay;
        Light glow;
        bool active;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            ModelLocator ml = GetComponent<ModelLocator>();
            if (ml && ml.modelTransform) model = ml.modelTransform.GetComponent<CharacterModel>();

            var lightObject = new GameObject("PepsimanArmorLight");
            lightObject.transform.SetParent(transform, false);
            // Parented with worldPositionStays false, so the light sits 1.2 units above the body's
            // origin and moves with it.
            lightObject.transform.localPosition = Vector3.up * 1.2f;
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.45f, 0.8f, 1f);
            glow.range = 9f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            glow.enabled = false;
        }

        void Update()
        {
            if (!body) return;
            bool wanted = body.HasBuff(Buffs.armored) || body.HasBuff(Buffs.pepsiRush);
            if (wanted && !active) Begin();
            else if (!wanted && active) End();

            if (active && glow)
            {
                // The pulse swings between 0.5 and 1 at 30 radians per second, about 4.8 cycles a
                // second, so intensity ranges from 3.5 to 7.
                float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 30f);
                glow.intensity = 7f * pulse;
            }
        }

        void Begin()
        {
            active = true;
            if (glow) glow.enabled = true;
            Material mat = OverlayMaterial();
            // The overlay == null check keeps a second Begin from stacking another overlay on the
            // model.
            if (model && mat && overlay == null)
            {
                overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                overlay.duration = 60f;
                overlay.originalMaterial = mat;
                overlay.destroyComponentOnEnd = true;
                overlay.AddToCharacterModel(model);
            }
            // One-shot flash on activation; the overlay carries the continuous glow.
            GameObject fx = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = body.corePosition, scale = 3f }, false);
        }

        void End()
        {
            active = false;
            if (glow) { glow.enabled = false; glow.intensity = 0f; }
            if (overlay != null)
            {
                overlay.RemoveFromCharacterModel();
                TemporaryOverlayManager.RemoveOverlay(overlay.managerIndex);
                overlay = null;
            }
        }

        void OnDestroy()
        {
            if (active) End();
        }

        static Material OverlayMaterial()
        {
            if (materialTried) return overlayMaterial;
            // Set before any path is tried, so a lookup that throws or returns nothing is not
            // repeated on later calls.
            materialTried = true;
            string[] paths =
            {
                "RoR2/Base/Common/VFX/matBarrier.mat",
                "RoR2/Base/Common/matBarrier.mat",
                "RoR2/Base/Captain/matCaptainBodyArmorShield.mat",
            };
            // Candidates are tried in order, and the first one that loads to a non-null material
            // is kept.
            foreach (string p in paths)
            {
                try
                {
                    overlayMaterial = Addressables.LoadAssetAsync<Material>(p).WaitForCompletion();
                    if (overlayMaterial)
                    {
                        PepsimanPlugin.Log.LogInfo($"[Pepsiman] armor overlay material: {p}");
                        return overlayMaterial;
                    }
                }
                catch { /* next candidate */ }
            }
            // Last resort: a generated emissive blue material.
            Material gen = Art.MakeMaterial(new Color(0.55f, 0.85f, 1f));
            if (gen.HasProperty("_EmColor")) gen.SetColor("_EmColor", new Color(0.4f, 0.8f, 1f));
            if (gen.HasProperty("_EmPower")) gen.SetFloat("_EmPower", 4f);
            if (gen.HasProperty("_Smoothness")) gen.SetFloat("_Smoothness", 1f);
            overlayMaterial = gen;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] armor overlay material: generated emissive blue");
            return overlayMaterial;
        }
    }
}
