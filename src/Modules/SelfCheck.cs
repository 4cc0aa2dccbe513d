/*
 * Runs a series of pass/fail checks over the mod's registered content, writes one log line per
 * check and ends with a pass line or a failure count. A local Check helper logs ok or FAIL and
 * increments a captured counter, which the final line reads. The checks cover the loaded assembly,
 * the entity state, body, survivor, buff, skill, unlockable and achievement catalogs, the body
 * prefab's components, the network prefabs and the attached model. LogHeights then prints collider
 * and mesh heights for a set of bodies so their sizes can be compared.
 */
using System;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace PepsimanMod.Modules
{
    /// <summary>
    /// Sanity checks of the registered content, logged one line each.
    /// </summary>
    public static class SelfCheck
    {
        public static void Run()
        {
            var log = PepsimanPlugin.Log;
            var fails = 0;
            // Passes are logged at info level and failures at error level; only failures change
            // the fails count used by the summary line.
            void Check(string what, bool ok)
            {
                if (ok)
                {
                    log.LogInfo("[SelfCheck] ok    " + what);
                    return;
                }
                fails++;
                log.LogError("[SelfCheck] FAIL  " + what);
            }

            var mods = 0;
            // Compares simple assembly names, so a count of zero or of two or more fails the
            // check.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name == "PepsimanMod")
                {
                    mods++;
                }
            }
            Check("exactly one PepsimanMod.dll loaded (found " + mods + ")", mods == 1);

            foreach (var type in ContentPacks.entityStates)
            {
                // A registered type round-trips: its index maps back to the same type. If the type
                // is not registered, the lookup does not return it, and the check fails.
                Check("entity state " + type.Name + " has a state index",
                      EntityStateCatalog.GetStateType(EntityStateCatalog.GetStateIndex(type)) == type);
            }

            var bodyIndex = BodyCatalog.FindBodyIndex("PepsimanBody");
            Check("BodyCatalog has PepsimanBody", bodyIndex != BodyIndex.None);

            // The survivor lookup only runs when the body was found; otherwise survivor is null,
            // so a missing body also fails this check.
            var survivor = bodyIndex != BodyIndex.None
                ? SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.GetSurvivorIndexFromBodyIndex(bodyIndex)) : null;
            Check("SurvivorCatalog has a SurvivorDef for it", survivor != null);

            // Each buff must exist and must have been given a catalog index.
            Check("Buff Fizz in BuffCatalog", Buffs.fizz != null && Buffs.fizz.buffIndex != BuffIndex.None);
            Check("Buff Armored in BuffCatalog", Buffs.armored != null && Buffs.armored.buffIndex != BuffIndex.None);
            Check("Buff AirHold in BuffCatalog", Buffs.airHold != null && Buffs.airHold.buffIndex != BuffIndex.None);

            var prefab = Prefabs.bodyPrefab;
            // Prefabs.bodyPrefab and its SkillLocator are used below without null checks, so both
            // must be set.
            var locator = prefab.GetComponent<SkillLocator>();
            foreach (var (name, slot) in new[]
            {
                ("primary", locator.primary), ("secondary", locator.secondary),
                ("utility", locator.utility), ("special", locator.special),
            })
            {
                // The first variant of a slot's family is taken as its default skill. A missing
                // slot or family, or an empty variants array, gives null, which fails this check
                // and skips the three checks that depend on it.
                var skillDef = slot && slot.skillFamily && slot.skillFamily.variants.Length > 0
                    ? slot.skillFamily.variants[0].skillDef : null;
                Check(name + ": slot, family and skillDef", skillDef != null);
                if (skillDef != null)
                {
                    Check(name + ": skillDef '" + skillDef.skillName + "' in SkillCatalog",
                          SkillCatalog.GetSkillDef(skillDef.skillIndex) == skillDef);
                    // A family passes only with a non-negative catalog index that maps back to the
                    // same family object.
                    Check(name + ": family in SkillCatalog",
                          slot.skillFamily.catalogIndex >= 0
                          && SkillCatalog.GetSkillFamily(slot.skillFamily.catalogIndex) == slot.skillFamily);
                    // Passes when the activation state's type name resolves to a type.
                    Check(name + ": activation state '" + skillDef.activationState.typeName + "' resolves",
                          skillDef.activationState.stateType != null);
                }
            }

            // Every skill variant (defaults and unlockable alternates) must be in the catalogs,
            // since the UI resolves them by index.
            var variants = 0;
            var gated = 0;
            // This walks every GenericSkill on the prefab, not only the four locator slots, and
            // counts each variant and each unlockable-gated one for the summary line.
            foreach (var slot in prefab.GetComponents<GenericSkill>())
            {
                if (!slot.skillFamily)
                {
                    continue;
                }
                foreach (var variant in slot.skillFamily.variants)
                {
                    variants++;
                    if (variant.unlockableDef)
                    {
                        gated++;
                    }
                    Check("variant " + variant.skillDef.skillName + " in SkillCatalog",
                          SkillCatalog.GetSkillDef(variant.skillDef.skillIndex) == variant.skillDef);
                    Check("variant " + variant.skillDef.skillName + " state resolves",
                          variant.skillDef.activationState.stateType != null);
                    // Text counts as present only when the language lookup returns something other
                    // than the token itself.
                    Check("variant " + variant.skillDef.skillName + " has name + description text",
                          Language.GetString(variant.skillDef.skillNameToken) != variant.skillDef.skillNameToken
                          && Language.GetString(variant.skillDef.skillDescriptionToken) != variant.skillDef.skillDescriptionToken);
                    if (variant.unlockableDef)
                    {
                        // The unlockable is looked up by its cached name and must resolve to the
                        // very same def.
                        Check("unlockable " + variant.unlockableDef.cachedName + " in UnlockableCatalog",
                              UnlockableCatalog.GetUnlockableDef(variant.unlockableDef.cachedName) == variant.unlockableDef);
                    }
                }
            }
            // Reports the variant totals together with the ForceUnlockAll setting, which bears on
            // whether the gated variants can be chosen.
            log.LogInfo("[SelfCheck] skill variants: " + variants + " (" + gated + " locked behind unlocks, ForceUnlockAll="
                        + Unlocks.ForceUnlockAll + ")");

            Check("alt projectile: Can Toss", AltProjectiles.canToss != null);
            Check("alt projectile: Lob", AltProjectiles.lob != null);
            // Passes only when the prefab exists and carries a NetworkIdentity.
            Check("barricade prefab", AltPrefabs.barricade && AltPrefabs.barricade.GetComponent<NetworkIdentity>());
            Check("truck prefab", AltPrefabs.truck && AltPrefabs.truck.GetComponent<NetworkIdentity>());

            foreach (var name in new[]
            {
                "PepsimanCanToss", "PepsimanSlamDunk", "PepsimanRoundhouse", "PepsimanShoulderCharge",
                "PepsimanFizzShake", "PepsimanLob", "PepsimanHurdle", "PepsimanTruckDodge",
                "PepsimanDrinkBreak", "PepsimanBarricade", "PepsimanPepsiRush", "PepsimanPepsiTruck",
                "PepsimanCollector", "PepsimanHurdler", "PepsimanClearGameMonsoon",
            })
            {
                // Each achievement identifier is looked up by its exact name.
                Check("achievement " + name + " registered", AchievementManager.GetAchievementDef(name) != null);
            }

            foreach (var machine in prefab.GetComponents<EntityStateMachine>())
            {
                // Only the machine named Body is checked; if no machine has that name, no line is
                // logged for it.
                if (machine.customName == "Body")
                {
                    Check("Body main state is PepsimanMain",
                          machine.mainStateType.stateType == typeof(States.PepsimanMain));
                }
            }
            Check("body has FizzTracker", prefab.GetComponent<Components.FizzTracker>() != null);

            Check("machine prefab", Prefabs.machinePrefab != null && Prefabs.machinePrefab.GetComponent<NetworkIdentity>());
            Check("health can prefab has PepsiPickup", Prefabs.healthCanPrefab != null
                  && Prefabs.healthCanPrefab.GetComponent<Components.PepsiPickup>() != null);
            Check("barrier can prefab has PepsiPickup", Prefabs.barrierCanPrefab != null
                  && Prefabs.barrierCanPrefab.GetComponent<Components.PepsiPickup>() != null);

            // The search for FizzMuscle, inactive children included, runs only when the prefab has
            // a ModelBase child; otherwise the model counts as absent.
            var fizzMuscle = prefab.transform.Find("ModelBase")
                ? prefab.GetComponentInChildren<Components.FizzMuscle>(true)?.transform : null;
            Check("real model attached (FizzMuscle present)", fizzMuscle != null);
            if (fizzMuscle != null)
            {
                var renderer = fizzMuscle.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Check("model has SkinnedMeshRenderer with material",
                      renderer != null && renderer.sharedMaterial != null);
                // GetBlendShapeIndex gives -1 when the mesh has no shape of that name, so a result
                // of 0 or more means the shape exists.
                Check("model has Muscle blendshape",
                      renderer != null && renderer.sharedMesh
                      && renderer.sharedMesh.GetBlendShapeIndex("Muscle") >= 0);
                if (renderer != null && renderer.sharedMesh)
                {
                    // Logs the mesh's local bounds size and bone count for manual inspection;
                    // these do not affect the failure count.
                    log.LogInfo("[SelfCheck] model bounds " + renderer.sharedMesh.bounds.size
                                + " bones " + renderer.bones.Length);
                }
            }
            LogHeights(log);

            // The closing line tells at a glance whether any check failed.
            log.LogInfo(fails == 0 ? "[SelfCheck] ALL PASSED" : "[SelfCheck] " + fails + " FAILED");
        }

        /// <summary>
        /// Logs the capsule collider's height, radius and center and an estimated visual height for
        /// several stock bodies and this mod's body. Names not found in BodyCatalog are skipped
        /// without a log line.
        /// </summary>
        private static void LogHeights(ManualLogSource log)
        {
            foreach (var name in new[]
            {
                "CommandoBody", "HuntressBody", "MercBody", "LoaderBody", "ToolbotBody", "CaptainBody",
                "PepsimanBody",
            })
            {
                var index = BodyCatalog.FindBodyIndex(name);
                if (index == BodyIndex.None)
                {
                    continue;
                }
                var prefab = BodyCatalog.GetBodyPrefab(index);
                // A body without a CapsuleCollider prints "-" for the three capsule values.
                var capsule = prefab.GetComponent<CapsuleCollider>();
                // Vertical extent of every skinned mesh, to sanity check the visual.
                var minY = float.MaxValue;
                var maxY = float.MinValue;
                foreach (var smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!smr.sharedMesh)
                    {
                        continue;
                    }
                    var b = smr.sharedMesh.bounds;
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i from 0 to 7 visits
                    // all eight corners of the local bounds box; i = 5 (binary 101) gives +x, -y,
                    // +z.
                    for (var i = 0; i < 8; i++)
                    {
                        var local = b.center + Vector3.Scale(b.extents, new Vector3(
                            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // Each corner is carried to world space and measured against the prefab
                        // root's y, so the extent reflects the transforms of both mesh and bones.
                        var height = smr.transform.TransformPoint(local).y - prefab.transform.position.y;
                        maxY = Mathf.Max(maxY, height);
                        minY = Mathf.Min(minY, height);
                    }
                }
                // If no mesh added a corner, minY stays at float.MaxValue and maxY at
                // float.MinValue, so the height comes out as 0.
                var visualHeight = maxY > minY ? maxY - minY : 0f;
                log.LogInfo("[Heights] " + name + " capsule h=" + (capsule ? capsule.height.ToString("F2") : "-")
                            + " r=" + (capsule ? capsule.radius.ToString("F2") : "-")
                            + " center.y=" + (capsule ? capsule.center.y.ToString("F2") : "-")
                            + " modelBoundsH~" + visualHeight.ToString("F2"));
            }
        }
    }
}
