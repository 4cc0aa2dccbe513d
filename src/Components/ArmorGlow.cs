/*
 * Shows a blue glow while the body has the armored or Pepsi Rush buff. Each frame Update checks
 * both buffs and calls Begin when one appears and End when both are gone, and the active flag
 * keeps those two calls paired. Begin turns on a child point light, attaches a temporary overlay
 * to the character model and spawns a one-off burst effect. The overlay material and the burst
 * prefab are static, so they are resolved on first use and shared by every instance. End turns the
 * light off and removes the overlay, and OnDestroy calls End so nothing stays attached if the
 * component is destroyed mid-effect.
 */
using RoR2;
using PepsimanMod.Modules;
using UnityEngine;

namespace PepsimanMod.Components
{
    /// <summary>
    /// Blue emissive model overlay + point light while Fizz-Armored or Pepsi Rush is active.
    /// Material: the game's barrier overlay if found by path probing, otherwise a generated
    /// emissive blue (fallback).
    /// </summary>
    public class ArmorGlow : MonoBehaviour
    {
        private static Material overlayMaterial;
        /// <summary>
        /// Set before probing starts, so the probe and the fallback run at most once for all
        /// instances, even when every path fails.
        /// </summary>
        private static bool materialTried;

        private CharacterBody body;
        private CharacterModel model;
        private TemporaryOverlayInstance overlay;
        private Light glow;
        private bool active;
        private static GameObject burstEffect;
        /// <summary>
        /// Set before the load is attempted, so a failed load is not retried; burstEffect then
        /// stays null and Begin skips the spawn.
        /// </summary>
        private static bool burstLoaded;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            var locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
            {
                // model stays null when there is no ModelLocator or model transform; Begin then
                // skips the overlay but still lights the body.
                model = locator.modelTransform.GetComponent<CharacterModel>();
            }

            // The light lives on a child object 1.2 units above the root. It is created disabled
            // and at zero intensity so nothing shows until Begin.
            var go = new GameObject("PepsimanArmorLight");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.45f, 0.8f, 1f);
            glow.range = 9f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            glow.enabled = false;
        }

        private void Update()
        {
            if (!body) return;
            bool want = body.HasBuff(Buffs.armored) || body.HasBuff(Buffs.pepsiRush);
            if (want && !active) Begin();
            else if (!want && active) End();

            if (active && glow)
            {
                // The factor swings between 0.5 and 1.0 at 30 rad/s, so intensity moves between
                // 3.5 and 7 while active.
                float flicker = 0.75f + 0.25f * Mathf.Sin(Time.time * 30f);
                glow.intensity = 7f * flicker;
            }
        }

        private void Begin()
        {
            active = true;
            if (glow) glow.enabled = true;
            var mat = OverlayMaterial();
            // The overlay == null check stops a second overlay from stacking; End clears the field
            // so the next Begin can add a fresh one.
            if (model && mat && overlay == null)
            {
                overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                // The overlay has its own 60-second duration and removes its component when that
                // runs out.
                overlay.duration = 60f;
                overlay.originalMaterial = mat;
                overlay.destroyComponentOnEnd = true;
                overlay.AddToCharacterModel(model);
            }

            if (!burstLoaded)
            {
                burstLoaded = true;
                burstEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            }
            if (burstEffect)
            {
                // Spawned at the body's core with scale 3; the final false means the effect is not
                // transmitted to other clients.
                EffectManager.SpawnEffect(burstEffect, new EffectData { origin = body.corePosition, scale = 3f }, false);
            }
        }

        private void End()
        {
            active = false;
            if (glow)
            {
                glow.enabled = false;
                glow.intensity = 0f;
            }
            if (overlay != null)
            {
                // The overlay is detached from the model first, then dropped from the manager by
                // its index, then the reference is cleared.
                overlay.RemoveFromCharacterModel();
                TemporaryOverlayManager.RemoveOverlay(overlay.managerIndex);
                overlay = null;
            }
        }

        private void OnDestroy()
        {
            if (active) End();
        }

        /// <summary>Probe candidate barrier-overlay materials; fall back to a generated
        /// emissive blue material. First non-null result wins and is cached.</summary>
        private static Material OverlayMaterial()
        {
            if (materialTried) return overlayMaterial;
            materialTried = true;
            // Addressable paths are probed in this order, and the first one that loads a material
            // is cached and returned.
            foreach (var path in new[]
            {
                "RoR2/Base/Common/VFX/matBarrier.mat",
                "RoR2/Base/Common/matBarrier.mat",
                "RoR2/Base/Captain/matCaptainBodyArmorShield.mat"
            })
            {
                // A load that throws is swallowed, so the loop moves on to the next path.
                try
                {
                    overlayMaterial = UnityEngine.AddressableAssets.Addressables
                        .LoadAssetAsync<Material>(path).WaitForCompletion();
                    if (overlayMaterial)
                    {
                        PepsimanPlugin.Log.LogInfo($"[Pepsiman] armor overlay material: {path}");
                        return overlayMaterial;
                    }
                }
                catch { }
            }
            // The fallback's properties are set only if its shader has them, which avoids errors
            // on shaders without emission or smoothness inputs.
            var fallback = Art.MakeMaterial(new Color(0.55f, 0.85f, 1f));
            if (fallback.HasProperty("_EmColor")) fallback.SetColor("_EmColor", new Color(0.4f, 0.8f, 1f));
            if (fallback.HasProperty("_EmPower")) fallback.SetFloat("_EmPower", 4f);
            if (fallback.HasProperty("_Smoothness")) fallback.SetFloat("_Smoothness", 1f);
            overlayMaterial = fallback;
            PepsimanPlugin.Log.LogInfo("[Pepsiman] armor overlay material: generated emissive blue");
            return overlayMaterial;
        }
    }
}
