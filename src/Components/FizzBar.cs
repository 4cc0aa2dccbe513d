/*
 * Adds a segmented meter above each HUD's health bar. It shows the fizz buff count of the HUD's
 * target body and is visible only when that body passes Sfx.IsPepsiman. EnsureOnAllHuds attaches
 * one component per HUD. Build creates the UI on demand and is retried every Update until a health
 * bar exists. Update eases the displayed fill toward stacks / maxFizz, tints it brighter as it
 * fills and pulses a glow layer when the bar is full.
 */
using RoR2;
using RoR2.UI;
using PepsimanMod.Modules;
using UnityEngine;
using UnityEngine.UI;

namespace PepsimanMod.Components
{
    public class FizzBar : MonoBehaviour
    {
        public static void EnsureOnAllHuds()
        {
            foreach (var h in HUD.readOnlyInstanceList)
            {
                // HUDs that already have a bar are skipped, so repeated calls do not create
                // duplicates.
                if (h && !h.GetComponent<FizzBar>()) h.gameObject.AddComponent<FizzBar>();
            }
        }

        private HUD hud;
        private RectTransform root;
        private Image fill;
        private Image glow;
        private float shown;
        private bool built;

        private void Awake()
        {
            hud = GetComponent<HUD>();
        }

        private void Build()
        {
            if (!hud || !hud.healthBar) return;
            var bar = hud.healthBar.GetComponent<RectTransform>();
            if (!bar) return;

            var go = new GameObject("PepsimanFizzBar", typeof(RectTransform));
            root = go.GetComponent<RectTransform>();
            root.SetParent(bar, false);
            // The meter is anchored across the top edge of the health bar with a bottom pivot, so
            // it sits above the bar at full width.
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0.5f, 0f);
            root.offsetMin = new Vector2(0f, 20f);      // x: left inset
            root.offsetMax = new Vector2(0f, 31f);      // x: right inset, y: height (11px)

            // backing panel + ticks (one segment per stack)
            var back = NewImage("Back", root, new Color(0.02f, 0.05f, 0.12f, 0.75f));
            // Child order sets draw order: backing, glow, fill, ticks, and a transparent frame
            // last. The glow extends 2 px past the panel and starts fully transparent.
            Stretch(back.rectTransform, 0f);
            glow = NewImage("Glow", root, new Color(1f, 1f, 1f, 0f));
            Stretch(glow.rectTransform, -2f);
            fill = NewImage("Fill", root, StaticValues.pepsiBlue);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            Stretch(fill.rectTransform, 1f);
            // Draws maxFizz minus one dividers at i/maxFizz; for example a maxFizz of 5 would put
            // 4 ticks at 0.2, 0.4, 0.6 and 0.8.
            for (int i = 1; i < StaticValues.maxFizz; i++)
            {
                var tick = NewImage("Tick" + i, root, new Color(0f, 0f, 0f, 0.55f));
                tick.rectTransform.anchorMin = new Vector2(i / (float)StaticValues.maxFizz, 0f);
                tick.rectTransform.anchorMax = new Vector2(i / (float)StaticValues.maxFizz, 1f);
                tick.rectTransform.sizeDelta = new Vector2(1.5f, 0f);
            }
            var frame = NewImage("Frame", root, new Color(1f, 1f, 1f, 0f));
            Stretch(frame.rectTransform, 0f);
            built = true;
        }

        private static Image NewImage(string name, Transform parent, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = c;
            // Turning off raycastTarget stops the meter's images from catching pointer input.
            img.raycastTarget = false;
            return img;
        }

        private static void Stretch(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
        }

        private void Update()
        {
            if (!built) { Build(); if (!built) return; }
            var body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            bool show = body && Sfx.IsPepsiman(body);
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            // Resetting shown while hidden makes the bar refill from empty when it appears again.
            if (!show) { shown = 0f; return; }

            float target = Mathf.Clamp01(body.GetBuffCount(Buffs.fizz) / (float)StaticValues.maxFizz);
            // At 2.5 per second, an empty-to-full change takes 0.4 s to display.
            shown = Mathf.MoveTowards(shown, target, 2.5f * Time.deltaTime);
            fill.fillAmount = shown;
            // shifts to a brighter cyan as it fills; pulses when full
            var c = Color.Lerp(StaticValues.pepsiBlue, new Color(0.55f, 0.95f, 1f), shown);
            fill.color = c;
            // When full, glow alpha swings between 0 and 0.7. It uses unscaled time, so it keeps
            // pulsing while game time is slowed.
            float pulse = target >= 0.999f ? 0.35f + 0.35f * Mathf.Sin(Time.unscaledTime * 12f) : 0f;
            glow.color = new Color(0.6f, 0.95f, 1f, pulse);
        }
    }
}
