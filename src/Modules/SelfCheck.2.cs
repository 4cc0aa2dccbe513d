/*
 * Runs a boot-time checklist over the Pepsiman survivor's registration and writes one log line per
 * check, ok as info or FAIL as error, followed by a pass/fail summary. Run works through the
 * catalogs (body, survivor, buffs, skills, unlockables and achievements), then the body prefab's
 * components, the alternative projectiles and prefabs, and the attached model. Each check goes
 * through a nested function that logs the result and adds to a local failure tally, so one failed
 * check does not stop the ones after it. LogHeights then logs capsule and mesh-bound heights for
 * several bodies so they can be compared.
 */
using System.Linq;
using BepInEx.Logging;
using PepsimanMod.Components;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Boot diagnostic: verifies the Pepsiman survivor is fully registered.
    /// Output lands in the BepInEx log under [SelfCheck].
    /// </summary>
    public static class SelfCheck
    {
        public static void Run()
        {
            var log = PepsimanPlugin.Log;
            int fails = 0;
            // Local function that captures fails, so each failed check raises the count read by
            // the summary line at the end; a passing check only logs.
            void Check(string what, bool ok)
            {
                if (ok)
                {
                    log.LogInfo("[SelfCheck] ok    " + what);
                    return;
                }
                log.LogError("[SelfCheck] FAIL  " + what);
                fails++;
            }

            var idx = BodyCatalog.FindBodyIndex("PepsimanBody");
            Check("BodyCatalog has PepsimanBody", idx != BodyIndex.None);
            // The survivor lookup is skipped when the body index is None, so the SurvivorDef check
            // below then fails on null instead of querying with an invalid index.
            var survivor = idx != BodyIndex.None
                ? SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(idx))
                : null;
            // The cast to UnityEngine.Object uses Unity's bool conversion, which also treats
            // destroyed objects as false.
            Check("SurvivorCatalog has a SurvivorDef for it", (Object)survivor);
            // A buff asset can exist and still lack a catalog index, so both conditions must hold.
            Check("Buff Fizz in BuffCatalog", (Object)Buffs.fizz && Buffs.fizz.buffIndex != BuffIndex.None);
            Check("Buff Armored in BuffCatalog", (Object)Buffs.armored && Buffs.armored.buffIndex != BuffIndex.None);
            Check("Buff AirHold in BuffCatalog", (Object)Buffs.airHold && Buffs.airHold.buffIndex != BuffIndex.None);

            // Every skill slot must resolve through catalogs (object-identity lookup).
            var body = Prefabs.bodyPrefab;
            var locator = body.GetComponent<SkillLocator>();
            // Each slot is paired with a log label, and only variant 0 of its family is checked in
            // this loop.
            foreach (var (name, slot) in new[]
            {
                ("primary", locator.primary), ("secondary", locator.secondary),
                ("utility", locator.utility), ("special", locator.special)
            })
            {
                // A missing slot or family, or an empty variants array, yields null, so the
                // catalog checks below are skipped for that slot.
                var def = (Object)slot && (Object)slot.skillFamily && slot.skillFamily.variants.Length > 0
                    ? slot.skillFamily.variants[0].skillDef : null;
                Check(name + ": slot, family and skillDef", (Object)def);
                if ((Object)def != null)
                {
                    // Round trip by index: the catalog entry at the def's index must be the very
                    // same object.
                    Check(name + ": skillDef '" + def.skillName + "' in SkillCatalog",
                        (Object)SkillCatalog.GetSkillDef(def.skillIndex) == (Object)def);
                    // A negative catalogIndex means the family was never indexed, so it is tested
                    // before the lookup.
                    Check(name + ": family in SkillCatalog",
                        slot.skillFamily.catalogIndex >= 0
                        && (Object)SkillCatalog.GetSkillFamily(slot.skillFamily.catalogIndex) == (Object)slot.skillFamily);
                    // A null stateType means the activation state's type name did not resolve to a
                    // type.
                    Check(name + ": activation state '" + def.activationState.typeName + "' resolves",
                        def.activationState.stateType != null);
                }
            }

            // Every skill variant of every slot family (unlockable options included).
            int variants = 0, locked = 0;
            // Covers every GenericSkill on the body, not only the four locator slots.
            foreach (var slot in body.GetComponents<GenericSkill>())
            {
                if (!(Object)slot.skillFamily) continue;
                foreach (var v in slot.skillFamily.variants)
                {
                    variants++;
                    // locked counts variants gated by an unlockable and feeds only the summary
                    // line.
                    if ((Object)v.unlockableDef) locked++;
                    Check("variant " + v.skillDef.skillName + " in SkillCatalog",
                        (Object)SkillCatalog.GetSkillDef(v.skillDef.skillIndex) == (Object)v.skillDef);
                    Check("variant " + v.skillDef.skillName + " state resolves",
                        v.skillDef.activationState.stateType != null);
                    // GetString returning the token unchanged is taken as a missing translation;
                    // both name and description must translate.
                    Check("variant " + v.skillDef.skillName + " has name + description text",
                        RoR2.Language.GetString(v.skillDef.skillNameToken) != v.skillDef.skillNameToken
                        && RoR2.Language.GetString(v.skillDef.skillDescriptionToken) != v.skillDef.skillDescriptionToken);
                    if ((Object)v.unlockableDef)
                    {
                        // Looked up by cachedName, then compared by object identity.
                        Check("unlockable " + v.unlockableDef.cachedName + " in UnlockableCatalog",
                            (Object)UnlockableCatalog.GetUnlockableDef(v.unlockableDef.cachedName) == (Object)v.unlockableDef);
                    }
                }
            }
            // Information only; this line never adds to the failure count.
            log.LogInfo($"[SelfCheck] skill variants: {variants} ({locked} locked behind unlocks, " +
                        $"ForceUnlockAll={Unlocks.ForceUnlockAll})");

            Check("alt projectile: Can Toss", (Object)AltProjectiles.canToss);
            Check("alt projectile: Lob", (Object)AltProjectiles.lob);
            // Networked prefabs need a NetworkIdentity to be spawned over the network.
            Check("barricade prefab", (Object)AltPrefabs.barricade
                                      && (Object)AltPrefabs.barricade.GetComponent<NetworkIdentity>());
            Check("truck prefab", (Object)AltPrefabs.truck
                                  && (Object)AltPrefabs.truck.GetComponent<NetworkIdentity>());

            // Every challenge must be registered and resolvable.
            foreach (var tok in new[]
            {
                "PepsimanCanToss", "PepsimanSlamDunk", "PepsimanRoundhouse", "PepsimanShoulderCharge",
                "PepsimanFizzShake", "PepsimanLob", "PepsimanHurdle", "PepsimanTruckDodge",
                "PepsimanDrinkBreak", "PepsimanBarricade", "PepsimanPepsiRush", "PepsimanPepsiTruck",
                "PepsimanCollector", "PepsimanHurdler", "PepsimanClearGameMonsoon"
            })
            {
                // The token list is fixed here, so a challenge missing from it is never checked.
                Check($"achievement {tok} registered", AchievementManager.GetAchievementDef(tok) != null);
            }

            // Only a machine named Body is checked; if none has that name, no check runs and
            // nothing fails.
            foreach (var esm in body.GetComponents<EntityStateMachine>())
            {
                if (esm.customName == "Body")
                {
                    Check("Body main state is PepsimanMain",
                        esm.mainStateType.stateType == typeof(States.PepsimanMain));
                }
            }
            Check("body has FizzTracker", (Object)body.GetComponent<FizzTracker>());
            Check("machine prefab", (Object)Prefabs.machinePrefab
                                    && (Object)Prefabs.machinePrefab.GetComponent<NetworkIdentity>());
            Check("health can prefab has PepsiPickup", (Object)Prefabs.healthCanPrefab
                                                       && (Object)Prefabs.healthCanPrefab.GetComponent<PepsiPickup>());
            Check("barrier can prefab has PepsiPickup", (Object)Prefabs.barrierCanPrefab
                                                        && (Object)Prefabs.barrierCanPrefab.GetComponent<PepsiPickup>());

            // The real model must be attached under the body's ModelBase, with a skinned mesh,
            // a material and the Muscle blendshape.
            var modelT = body.transform.Find("ModelBase")
                ? body.GetComponentInChildren<FizzMuscle>(true)?.transform
                : null;
            // ModelBase only gates the search; FizzMuscle is then looked for across the whole
            // body, including inactive children.
            Check("real model attached (FizzMuscle present)", (Object)modelT);
            if ((Object)modelT != null)
            {
                var smr = modelT.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Check("model has SkinnedMeshRenderer with material",
                    (Object)smr && (Object)smr.sharedMaterial);
                // GetBlendShapeIndex returns -1 when no blendshape has that name.
                Check("model has Muscle blendshape",
                    (Object)smr && (Object)smr.sharedMesh && smr.sharedMesh.GetBlendShapeIndex("Muscle") >= 0);
                // Skipped when the mesh is missing; the blendshape check above has failed then.
                if ((Object)smr != null && (Object)smr.sharedMesh)
                    log.LogInfo($"[SelfCheck] model bounds {smr.sharedMesh.bounds.size} bones {smr.bones.Length}");
            }

            LogHeights(log);
            // Passes only when no check failed; info-only lines do not count.
            log.LogInfo(fails == 0 ? "[SelfCheck] ALL PASSED" : $"[SelfCheck] {fails} FAILED");
        }

        /// <summary>
        /// Measures several survivors' bodies and models: capsule dimensions and model vertical
        /// extent ([Heights] lines in the log).
        /// </summary>
        private static void LogHeights(ManualLogSource log)
        {
            // Bodies not found in the catalog are skipped without a log line.
            foreach (var name in new[] { "CommandoBody", "HuntressBody", "MercBody", "LoaderBody", "ToolbotBody", "CaptainBody", "PepsimanBody" })
            {
                var index = BodyCatalog.FindBodyIndex(name);
                if (index == BodyIndex.None) continue;
                var prefab = BodyCatalog.GetBodyPrefab(index);
                var cap = prefab.GetComponent<CapsuleCollider>();
                // Start inverted so the first corner sets both; if no renderer has a mesh they
                // stay inverted and span becomes 0.
                float top = float.MinValue, bottom = float.MaxValue;
                foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!smr.sharedMesh) continue;
                    var b = smr.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of i choose minus or plus on x, y and z: i = 5 (binary 101)
                    // gives (+x, -y, +z), so the loop visits all 8 corners.
                    for (int i = 0; i < 8; i++)
                    {
                        var corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // Height is measured in world space above the prefab root, so the renderer
                        // transform's scale and rotation are included.
                        float height = smr.transform.TransformPoint(corner).y - prefab.transform.position.y;
                        top = Mathf.Max(top, height);
                        bottom = Mathf.Min(bottom, height);
                    }
                }
                float span = top > bottom ? top - bottom : 0f;
                // A missing capsule prints "-" for each of its fields; modelBoundsH is approximate
                // because it measures bounding-box corners, not vertices.
                log.LogInfo($"[Heights] {name} capsule h={(cap ? cap.height.ToString("F2") : "-")} r={(cap ? cap.radius.ToString("F2") : "-")} center.y={(cap ? cap.center.y.ToString("F2") : "-")} modelBoundsH~{span:F2}");
            }
        }
    }
}
