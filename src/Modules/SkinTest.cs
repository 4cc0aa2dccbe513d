/*
 * Drives a scripted visual check of the survivor's skins as a coroutine on a component added to
 * the plugin's GameObject. Routine moves through lobby setup, a lobby skin pass, a run start and
 * an in-game skin pass. Each stage waits on fixed delays or polls per frame within a frame-time
 * budget. Cycle does the per-skin work for both passes: it applies each skin, logs renderer and
 * material details, and writes one screenshot per skin into a shots folder. Most FAIL lines are
 * followed by quitting the application, but a missing lobby controller is only logged and the
 * routine goes on.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using RoR2;

namespace PepsimanMod.Modules
{
    // Dev-only skin pass, gated by skintest.flag beside the plugin. Puts Pepsiman
    // in Classic Run on the lobby model, cycles every skin on it, then starts a run
    // as him, checks the in-game body's skins, reverts the preference and quits.
    public class SkinTest : MonoBehaviour
    {
        public static void Begin()
        {
            // Location is the plugin assembly's path, so dir is its folder. With no flag file,
            // Begin returns before any component is added.
            string dir = Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location);
            if (!File.Exists(Path.Combine(dir, "skintest.flag"))) return;
            PepsimanPlugin.instance.gameObject.AddComponent<SkinTest>().StartCoroutine(Routine());
        }

        static void Log(string s) => PepsimanPlugin.Log.LogInfo("[SkinTest] " + s);

        static IEnumerator Routine()
        {
            yield return new WaitForSeconds(5f);
            PepsimanPlugin.AutoRun = false;
            PepsimanPlugin.FreezeOnAttack = false;
            // One console line queues both the game mode and the host commands. The loop below
            // then polls for the lobby they produce.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            float t = 0f;
            // This waits up to 40 s of frame time for the lobby and a local user, then continues
            // either way unless no local user joined, as the next index needs one.
            while ((!PreGameController.instance || NetworkUser.readOnlyLocalPlayersList.Count == 0) && t < 40f)
            {
                t += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(2f);
            if (NetworkUser.readOnlyLocalPlayersList.Count == 0) { Log("FAIL no local player joined"); Application.Quit(); yield break; }
            // The preference is sent through the first local NetworkUser, using the index the
            // catalog gives for the PepsimanBody name.
            NetworkUser.readOnlyLocalPlayersList[0].CmdSetBodyPreference(BodyCatalog.FindBodyIndex("PepsimanBody"));
            yield return new WaitForSeconds(5f);

            // the lobby display model's skins are the ones named ...Display
            ModelSkinController lobby = null;
            // Only skins[0] of each controller is checked, and controllers with null or empty skin
            // arrays are skipped. This matches the names AddDisplaySkins gives its lobby skins,
            // such as skinPepsimanDefaultDisplay.
            foreach (ModelSkinController c in FindObjectsOfType<ModelSkinController>())
                if (c.skins != null && c.skins.Length > 0 && c.skins[0] && c.skins[0].name.EndsWith("Display")) { lobby = c; break; }

            if (!lobby) Log("FAIL no ModelSkinController on the lobby model");
            else yield return Cycle(lobby, "lobby");

            // loadout -> start a run
            BodyIndex bi = BodyCatalog.FindBodyIndex("PepsimanBody");
            UserProfile profile = NetworkUser.readOnlyLocalPlayersList[0].localUser.userProfile;
            // Skin index 3 is written into the profile's loadout before the run starts. The log
            // after spawn compares the body's actual index against it.
            profile.loadout.bodyLoadoutManager.SetSkinIndex(bi, 3u);
            profile.OnLoadoutChanged();
            yield return new WaitForSeconds(2f);
            RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);

            CharacterBody body = null;
            t = 0f;
            // Polls each frame, for up to 120 s of frame time, until the first player master has a
            // body.
            while (t < 120f && !body)
            {
                t += Time.deltaTime;
                if (PlayerCharacterMasterController.instances.Count > 0)
                    body = PlayerCharacterMasterController.instances[0].master.GetBody();
                yield return null;
            }
            if (!body) { Log("FAIL body never spawned"); Application.Quit(); yield break; }
            t = 0f;
            // Waits up to 60 s more until the model exists and its first SkinnedMeshRenderer,
            // inactive ones included, is enabled. The routine moves on when the budget runs out,
            // whether or not that happened.
            while (t < 60f && (!body.modelLocator || !body.modelLocator.modelTransform ||
                               !body.modelLocator.modelTransform.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled))
            { t += Time.deltaTime; yield return null; }
            yield return new WaitForSeconds(3f);

            // msc is null when there is no model locator or no controller on the model transform.
            // Only the count is then logged, and the body Cycle is skipped.
            ModelSkinController msc = body.modelLocator ? body.modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
            Log("body skin index at spawn (loadout asked for 3): " + (msc ? msc.currentSkinIndex.ToString() : "no controller") +
                ", bodyIndex skins in catalog: " + SkinCatalog.GetBodySkinCount(body.bodyIndex));
            // WaitForEndOfFrame lets rendering finish before the capture, so the screenshot shows
            // the current frame.
            yield return new WaitForEndOfFrame();
            string shots = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "shots");
            Directory.CreateDirectory(shots);
            ScreenCapture.CaptureScreenshot(Path.Combine(shots, "skin_body_loadout.png"));
            yield return new WaitForSeconds(1f);

            if (msc) yield return Cycle(msc, "body");

            // Writing index 0 back and notifying the profile undoes the earlier choice of 3 before
            // quitting.
            profile.loadout.bodyLoadoutManager.SetSkinIndex(bi, 0u);
            profile.OnLoadoutChanged();
            yield return new WaitForSeconds(1f);
            Log("done");
            Application.Quit();
        }

        /// <summary>
        /// Each index takes 2.5 s after applying, plus a frame, plus 0.7 s after the capture. Four
        /// skins therefore take about 12.8 s. The log header shows both the loop index and
        /// currentSkinIndex, so a skin that fails to apply shows up as a mismatch.
        /// </summary>
        static IEnumerator Cycle(ModelSkinController c, string where)
        {
            Log(where + ": " + c.skins.Length + " skins on " + c.name);
            for (int i = 0; i < c.skins.Length; i++)
            {
                c.ApplySkin(i);
                yield return new WaitForSeconds(2.5f);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(
                    where + " skin " + i + " (" + c.skins[i].name + ", applied index " + c.currentSkinIndex + "):");
                foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                    if (r is SkinnedMeshRenderer)
                    {
                        // sharedMaterial is read so no per-renderer material copy is made. Each
                        // property is checked with HasProperty first, and missing ones print null
                        // or -.
                        Material m = r.sharedMaterial;
                        Texture tex = m && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        sb.Append("\n    " + r.name + " enabled=" + r.enabled + " mat=" + (m ? m.name : "null") +
                            " shader=" + (m && m.shader ? m.shader.name : "null") + " tex=" +
                            (tex ? tex.name + " " + tex.width + "x" + tex.height : "null") +
                            " color=" + (m && m.HasProperty("_Color") ? m.color.ToString() : "-"));
                    }
                Log(sb.ToString());
                yield return new WaitForEndOfFrame();
                string shots = Path.Combine(Path.GetDirectoryName(PepsimanPlugin.instance.Info.Location), "shots");
                // CreateDirectory does nothing if the folder exists.
                Directory.CreateDirectory(shots);
                ScreenCapture.CaptureScreenshot(Path.Combine(shots, "skin_" + where + "_" + i + ".png"));
                yield return new WaitForSeconds(0.7f);
            }
        }
    }
}
