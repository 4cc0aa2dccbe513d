/*
 * Debug routine that runs only when a flag file sits beside the plugin. It spawns a set of
 * character displays far below the scene one at a time and logs the height and width of the
 * combined bounds of their visible mesh renderers. Begin checks for the flag and starts Run as a
 * coroutine on the plugin.
 */
using RoR2;
using System.IO;
using UnityEngine;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Debug: with a file named heightprobe.flag next to the plugin, spawn every standard survivor
    /// display and Pepsiman's one and log the rendered height of each (renderer bounds union).
    /// </summary>
    public static class HeightProbe
    {
        public static void Begin()
        {
            string folder = Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location);
            if (!File.Exists(Path.Combine(folder, "heightprobe.flag"))) return;
            PepsimanPlugin.instance.StartCoroutine(Run());
        }

        private static System.Collections.IEnumerator Run()
        {
            // The first spawn waits six seconds, and each display is measured two seconds after it
            // spawns.
            yield return new WaitForSeconds(6f);
            string[] probes = { "CommandoDisplay", "HuntressDisplay", "MercDisplay", "LoaderDisplay", "ToolbotDisplay", "CaptainDisplay", "PepsimanDisplay" };
            foreach (string name in probes)
            {
                GameObject prefab = name == "PepsimanDisplay"
                    ? Prefabs.displayPrefab
                    : LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/" + name);
                if (!prefab) { PepsimanPlugin.Log.LogInfo("[HeightProbe] " + name + " not found"); continue; }
                GameObject inst = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -4000f, 0f), Quaternion.identity);
                yield return new WaitForSeconds(2f);
                if (!inst) { PepsimanPlugin.Log.LogInfo("[HeightProbe] " + name + " destroyed itself after spawning"); continue; }
                Bounds b = new Bounds();
                bool any = false;
                try
                {
                    foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only enabled, active mesh and skinned mesh renderers that are not forced
                        // off count. The first one sets the bounds and each later one is
                        // encapsulated, so the empty default Bounds at the origin never widens the
                        // result.
                        if (!r || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                        if (r.forceRenderingOff || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                    }
                }
                catch (System.Exception e)
                {
                    PepsimanPlugin.Log.LogInfo("[HeightProbe] " + name + " error: " + e.Message);
                }
                // When no renderer qualified, both sizes print n/a. An exception partway through
                // still logs whatever bounds were gathered before it.
                PepsimanPlugin.Log.LogInfo("[HeightProbe] " + name + " height=" + (any ? b.size.y.ToString("F2") : "n/a")
                    + " width=" + (any ? b.size.x.ToString("F2") : "n/a"));
                // The instance is destroyed after logging, so only one display exists at a time.
                if (inst) UnityEngine.Object.Destroy(inst);
            }
            PepsimanPlugin.Log.LogInfo("[HeightProbe] done");
        }
    }
}
