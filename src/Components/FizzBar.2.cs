/*
 * Draws a segmented fizz meter just above each HUD's health bar, visible only while the HUD's
 * target body is Pepsiman. EnsureOnAllHuds adds the component to any HUD that lacks it. Each
 * instance builds its UI on the first Update in which the health bar exists. After that, every
 * frame it sets the meter's visibility, eases the fill toward the body's fizz stacks and pulses a
 * glow when the stacks are full.
 */
using PepsimanMod.Modules;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PepsimanMod.Components
{
    // Fizz meter above the local player's health bar, added to every HUD and
    // shown only while the viewed body is Pepsiman. Client-only.
    public class FizzBar : MonoBehaviour
    {
        HUD hud;
        RectTransform root;
        Image fill;
        Image glow;
        float shown;
        bool built;

        public static void EnsureOnAllHuds()
        {
            // HUDs that already have a FizzBar are skipped, so repeated calls add at most one per
            // HUD.
            foreach (HUD h in HUD.readOnlyInstanceList)
                if (h && !h.GetComponent<FizzBar>()) h.gameObject.AddComponent<FizzBar>();
        }

        void Awake()
        {
            // The bar itself is built lazily in Update.
            hud = GetComponent<HUD>();
        }

        void Build()
        {
            if (!hud || !hud.healthBar) return;
            RectTransform healthRect = hud.healthBar.GetComponent<RectTransform>();
            if (!healthRect) return;

            var go = new GameObject("PepsimanFizzBar", typeof(RectTransform));
            root = go.GetComponent<RectTransform>();
            root.SetParent(healthRect, false);
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 0f);
            // Anchored across the top edge of the health bar, from 20 to 31 pixels above it, so
            // the meter is 11 pixels tall and as wide as the health bar.
            root.offsetMin = new Vector2(0f, 20f);
            root.offsetMax = new Vector2(0f, 31f);

            Image back = NewImage("Back", root, new Color(0.02f, 0.05f, 0.12f, 0.75f));
            Stretch(back.rectTransform, 0f);

            glow = NewImage("Glow", root, new Color(1f, 1f, 1f, 0f));
            Stretch(glow.rectTransform, -2f);

            // Children draw in creation order: background, a glow that extends 2 pixels past the
            // edges, the fill inset by 1 pixel, then the tick marks on top.
            fill = NewImage("Fill", root, StaticValues.pepsiBlue);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(fill.rectTransform, 1f);

            // Places maxFizz minus one dividers, one at each whole-stack boundary i / maxFizz.
            for (int i = 1; i < StaticValues.maxFizz; i++)
            {
                Image tick = NewImage("Tick" + i, root, new Color(0f, 0f, 0f, 0.55f));
                tick.rectTransform.anchorMin = new Vector2(i / (float)StaticValues.maxFizz, 0f);
                tick.rectTransform.anchorMax = new Vector2(i / (float)StaticValues.maxFizz, 1f);
                tick.rectTransform.sizeDelta = new Vector2(1.5f, 0f);
            }

            Image frame = NewImage("Frame", root, new Color(1f, 1f, 1f, 0f));
            frame.raycastTarget = false;
            Stretch(frame.rectTransform, 0f);

            built = true;
        }

        static Image NewImage(string name, Transform parent, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        static void Stretch(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
        }

        void Update()
        {
            if (!built)
            {
                Build();
                // Build returns without setting built while the health bar is missing, so it is
                // retried each frame until it succeeds.
                if (!built) return;
            }

            CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            bool show = body && Sfx.IsPepsiman(body);
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show)
            {
                // Because of this reset, the fill animates up from empty when the meter reappears.
                shown = 0f;
                return;
            }

            float target = Mathf.Clamp01(body.GetBuffCount(Buffs.fizz) / (float)StaticValues.maxFizz);
            // The fill moves at 2.5 per second, so an empty meter takes 0.4 s to fill.
            shown = Mathf.MoveTowards(shown, target, 2.5f * Time.deltaTime);
            fill.fillAmount = shown;
            Color c = Color.Lerp(StaticValues.pepsiBlue, new Color(0.55f, 0.95f, 1f), shown);
            fill.color = c;

            // Only at full stacks: alpha swings between 0 and 0.7 on unscaled time, so the pulse
            // keeps its speed when the time scale changes.
            float pulse = target >= 0.999f ? 0.35f + 0.35f * Mathf.Sin(Time.unscaledTime * 12f) : 0f;
            glow.color = new Color(0.6f, 0.95f, 1f, pulse);
        }
    }
}
