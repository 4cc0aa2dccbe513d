/*
 * Begin looks for the flag file in the plugin's folder and starts Run as a coroutine on the
 * plugin. Run waits six seconds, then measures the displays one after another. Each display is
 * instantiated, given two seconds, measured by merging the world bounds of its qualifying
 * renderers, logged, and destroyed before the next one starts. A full pass over the seven names
 * takes about 20 seconds.
 */
using RoR2;
using System;
using System.IO;
using System.Collections;
using UnityEngine;

namespace PepsimanMod.Modules
{
    // Dev aid, active only when heightprobe.flag sits beside the plugin.
    // Spawns each listed character display far below the map and logs the
    // height and width of its visible mesh renderers.
    public static class HeightProbe
    {
        public static void Begin()
        {
            if (!File.Exists(Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "heightprobe.flag"))) return;
            PepsimanPlugin.instance.StartCoroutine(Run());
        }

        private static IEnumerator Run()
        {
            yield return new WaitForSeconds(6f);
            string[] names = { "CommandoDisplay", "HuntressDisplay", "MercDisplay", "LoaderDisplay", "ToolbotDisplay", "CaptainDisplay", "PepsimanDisplay" };
            for (int n = 0; n < names.Length; n++)
            {
                // PepsimanDisplay comes from Prefabs.displayPrefab; every other name is loaded
                // from the game's CharacterDisplays resources.
                GameObject prefab = names[n] == "PepsimanDisplay" ? Prefabs.displayPrefab : LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/" + names[n]);
                if (!prefab)
                {
                    PepsimanPlugin.Log.LogInfo("[HeightProbe] " + names[n] + " not found");
                    continue;
                }
                GameObject inst = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -4000f, 0f), Quaternion.identity);
                yield return new WaitForSeconds(2f);                // several frames for update scripts
                // If the instance is gone after the wait, no size is logged for it.
                if (!inst) { PepsimanPlugin.Log.LogInfo("[HeightProbe] " + names[n] + " destroyed itself after spawning"); continue; }
                Bounds bounds = new Bounds();
                bool any = false;
                try
                {
                    // Measure only enabled, visible mesh renderers.
                    Renderer[] rs = inst.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rs.Length; i++)
                    {
                        Renderer r = rs[i];
                        if (!r || (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))) continue;
                        if (r.forceRenderingOff || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        // The first renderer seeds the bounds, because a default Bounds sits at
                        // the world origin and merging into it would stretch the box to include
                        // that point.
                        if (!any) { bounds = r.bounds; any = true; }
                        else bounds.Encapsulate(r.bounds);
                    }
                }
                catch (Exception e)
                {
                    PepsimanPlugin.Log.LogInfo("[HeightProbe] " + names[n] + " error: " + e.Message);
                }
                // Height is the box's world Y size and width its world X size; "n/a" means no
                // renderer qualified.
                PepsimanPlugin.Log.LogInfo("[HeightProbe] " + names[n] + " height=" + (any ? bounds.size.y.ToString("F2") : "n/a") + " width=" + (any ? bounds.size.x.ToString("F2") : "n/a"));
                if (inst) UnityEngine.Object.Destroy(inst);
            }
            PepsimanPlugin.Log.LogInfo("[HeightProbe] done");
        }
    }
}
