/*
 * Gives each mapped rig bone an item anchor and rewrites the body's item display rules to sit on
 * those anchors. Setup first gathers the bones under the visual by name and checks whether the
 * left and right arms are swapped. For each Map entry, it records the orientation and scale of the
 * old anchor in `frames`, then builds a new anchor and points the ChildLocator at it. It then
 * converts every ParentedPrefab rule in a copy of the rule set into the new anchors' frames.
 * Runtime values and the missing-display Report wait for RoR2Application.onLoad.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Modules;

/// <summary>
/// Hangs an item anchor under each mapped rig bone, points the body's ChildLocator at
/// those anchors and re-expresses a copy of the body's item display rules in their frames.
/// </summary>
public static class ItemDisplays
{
    /// <summary>
    /// Applied after rotation. For example, a re-expressed position of length 0.06 becomes 0.0708.
    /// </summary>
    private const float PosScale = 1.18f;
    /// <summary>
    /// Multiplies every re-expressed rule scale after the per-axis frame scale.
    /// </summary>
    private const float ItemScale = 1.2f;
    // caps for rules whose re-expressed offset or size runs away
    private const float MaxOffset = 3.0f;
    /// <summary>
    /// When a rule is clamped, its scale vector is shortened to at most this length, keeping its
    /// direction.
    /// </summary>
    private const float MaxScale = 4.0f;
    /// <summary>
    /// Holds the copied rule set so the onLoad handler and Report can reach it after Setup returns.
    /// </summary>
    private static ItemDisplayRuleSet ruleSet;

    // item display anchor names -> the rig bone they hang off
    private static readonly (string, string)[] Map =
    {
        ("Head", "spine.006"), ("Chest", "spine.003"), ("Stomach", "spine.001"), ("Pelvis", "spine"),
        ("UpperArmL", "upper_arm.L"), ("UpperArmR", "upper_arm.R"),
        ("LowerArmL", "forearm.L"), ("LowerArmR", "forearm.R"), ("HandL", "hand.L"), ("HandR", "hand.R"),
        ("ThighL", "thigh.L"), ("ThighR", "thigh.R"), ("CalfL", "shin.L"), ("CalfR", "shin.R"),
        ("FootL", "foot.L"), ("FootR", "foot.R"),
        ("LeftHand", "hand.L"), ("RightHand", "hand.R"),
        ("GunL", "hand.L"), ("GunR", "hand.R"), ("MuzzleLeft", "hand.L"), ("MuzzleRight", "hand.R"),
        ("Neck", "spine.004"),
    };

    // per-anchor position tweaks, added to the scaled rule position before it is rotated
    private static readonly Dictionary<string, Vector3> Tweaks = new Dictionary<string, Vector3>
    {
        { "Chest", new Vector3(0, 0, 0.02f) }, { "Head", new Vector3(0, 0.01f, 0) },
    };

    // orientation and scale of each anchor's original transform, relative to the model root
    private static readonly Dictionary<string, Frame> frames = new Dictionary<string, Frame>();

    /// <summary>
    /// Orientation and scale of one item display anchor.
    /// </summary>
    private struct Frame
    {
        /// <summary>
        /// Rotation from the model root's frame into the old anchor's frame. It stays identity when
        /// the locator had no such anchor.
        /// </summary>
        public Quaternion rot;
        /// <summary>
        /// Old anchor's lossy scale divided per axis by the model root's. For example, 0.5 over 1
        /// gives 0.5.
        /// </summary>
        public Vector3 scale;
    }

    /// <summary>
    /// Creates the bone anchors, rewires the ChildLocator to them and installs the
    /// re-expressed rule set on the body's CharacterModel.
    /// </summary>
    public static void Setup(Transform modelRoot, Transform visual)
    {
        var locator = modelRoot.GetComponent<ChildLocator>();
        var characterModel = modelRoot.GetComponent<CharacterModel>();
        // Without a locator, model or existing rule set there is nothing to re-express, so nothing
        // is changed.
        if (!locator || !characterModel || !characterModel.itemDisplayRuleSet)
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] item displays: no ChildLocator / rule set to start from");
            return;
        }

        var bones = new Dictionary<string, Transform>();
        // The `true` argument includes inactive transforms, and the visual root itself is included
        // too.
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            // When names repeat, the first transform returned keeps the name.
            if (!bones.ContainsKey(t.name))
            {
                bones[t.name] = t;
            }
        }
        // The chest bone is the check that the expected rig is present at all.
        if (!bones.ContainsKey("spine.003"))
        {
            PepsimanPlugin.Log.LogWarning("[Pepsiman] item displays: rig bones not found");
            return;
        }

        // mirrored rigs: which upper arm ended up on the model's +X side - compare in
        // the model root's local frame
        bool flip = false;
        if (bones.TryGetValue("upper_arm.L", out var upperArmL) && bones.TryGetValue("upper_arm.R", out var upperArmR))
        {
            // If upper_arm.L sits at local x 0.2 and upper_arm.R at -0.2, this is true and every
            // .L and .R bone is swapped below.
            flip = modelRoot.InverseTransformPoint(upperArmL.position).x > modelRoot.InverseTransformPoint(upperArmR.position).x;
        }

        // Starts from the existing pairs, so anchors that are not rebuilt keep their old
        // transforms.
        var lookup = new List<ChildLocator.NameTransformPair>(locator.transformPairs);
        // After clearing, `frames` holds only anchors built in this call. VerifyLocator and the
        // rule loop use it as that list.
        frames.Clear();

        int n = 0;
        foreach (var (anchor, bone) in Map)
        {
            // mirrored rigs: the anchor hangs off the bone on the other side
            var boneName = bone;
            if (flip && boneName.EndsWith(".L"))
            {
                // For example, hand.L becomes hand.R.
                boneName = boneName.Substring(0, boneName.Length - 2) + ".R";
            }
            else if (flip && boneName.EndsWith(".R"))
            {
                boneName = boneName.Substring(0, boneName.Length - 2) + ".L";
            }
            if (!bones.TryGetValue(boneName, out var b))
            {
                // A skipped anchor gets no frame, so rules that use it are counted as missing and
                // left as authored.
                continue;
            }

            // the original anchor's orientation and scale, relative to the model root
            var originalAnchor = locator.FindChild(anchor);
            Frame f = new Frame { rot = Quaternion.identity, scale = Vector3.one };
            if (originalAnchor)
            {
                f.rot = Quaternion.Inverse(modelRoot.rotation) * originalAnchor.rotation;
                var bl = originalAnchor.lossyScale;
                f.scale = new Vector3(bl.x / modelRoot.lossyScale.x, bl.y / modelRoot.lossyScale.y, bl.z / modelRoot.lossyScale.z);
            }
            frames[anchor] = f;

            var go = new GameObject("ItemAnchor_" + anchor);
            var t = go.transform;
            // `false` keeps local values, and the world position and rotation are then set
            // directly. The anchor sits on the bone but is aligned with the model root.
            t.SetParent(b, false);
            t.position = b.position;
            t.rotation = modelRoot.rotation;
            t.localScale = Vector3.one;
            var ps = t.lossyScale;
            // Makes the anchor's lossy scale match the model root's. For example, with a bone
            // lossy scale of 0.01 and a root of 1, localScale becomes 100.
            t.localScale = new Vector3(modelRoot.lossyScale.x / ps.x, modelRoot.lossyScale.y / ps.y, modelRoot.lossyScale.z / ps.z);
            // An existing entry with the same name is overwritten; otherwise the pair is appended.
            int i = lookup.FindIndex(p => p.name == anchor);
            var pair = new ChildLocator.NameTransformPair { name = anchor, transform = t };
            if (i >= 0)
            {
                lookup[i] = pair;
            }
            else
            {
                lookup.Add(pair);
            }
            n++;
        }
        locator.transformPairs = lookup.ToArray();
        // Must run after transformPairs is assigned, since it checks what FindChild now returns.
        VerifyLocator(locator);

        // The body's own rule set asset is left untouched; only this copy is edited and installed.
        ruleSet = ScriptableObject.Instantiate(characterModel.itemDisplayRuleSet);
        ruleSet.name = "PepsimanItemDisplays";

        int changed = 0, missing = 0, clamped = 0;
        var unmapped = new HashSet<string>();
        foreach (var pair in ruleSet.keyAssetRuleGroups)
        {
            var rules = pair.displayRuleGroup.rules;
            if (rules == null)
            {
                continue;
            }
            for (int i = 0; i < rules.Length; i++)
            {
                var r = rules[i];
                // Only parented prefab rules hang off a child name, so other rule types pass
                // through unchanged.
                if (r.ruleType != ItemDisplayRuleType.ParentedPrefab)
                {
                    continue;
                }
                // A null child name is looked up as "", which never matches an anchor, and is
                // logged as "(none)".
                if (!frames.TryGetValue(r.childName ?? "", out var f))
                {
                    missing++;
                    unmapped.Add(r.childName ?? "(none)");
                    continue;
                }
                // Worked example for Head with identity rotation and scale 0.5: localPos (0,0.1,0)
                // becomes (0,0.05,0), then the tweak gives (0,0.06,0), then PosScale gives
                // (0,0.0708,0).
                var pos = Vector3.Scale(r.localPos, f.scale);
                if (Tweaks.TryGetValue(r.childName, out var tweak))
                {
                    pos += tweak;
                }
                r.localPos = f.rot * pos * PosScale;
                // Applies the old anchor's rotation first, so the item keeps its orientation
                // relative to the model root.
                r.localAngles = (f.rot * Quaternion.Euler(r.localAngles)).eulerAngles;
                r.localScale = Vector3.Scale(r.localScale, f.scale) * ItemScale;
                // Clamping keeps each vector's direction. For example, a position of length 5
                // becomes length 3.
                if (r.localPos.magnitude > MaxOffset || r.localScale.magnitude > 7f)
                {
                    clamped++;
                    r.localScale = Vector3.ClampMagnitude(r.localScale, MaxScale);
                    r.localPos = Vector3.ClampMagnitude(r.localPos, MaxOffset);
                }
                // Writes the edited rule back into the array.
                rules[i] = r;
                changed++;
            }
        }

        characterModel.itemDisplayRuleSet = ruleSet;
        // Report reads ItemCatalog and EquipmentCatalog, so this work is deferred to onLoad.
        RoR2Application.onLoad += () =>
        {
            if (ruleSet)
            {
                ruleSet.GenerateRuntimeValues();
                Report();
            }
        };

        PepsimanPlugin.Log.LogInfo("[Pepsiman] item displays: " + n + " anchors, " + changed + " rules re-expressed, " + missing +
            " left on other anchors (" + string.Join(",", unmapped) + "), sides " + (flip ? "swapped" : "as authored") + (clamped > 0 ? ", " + clamped + " rules clamped" : ""));
    }

    /// <summary>
    /// Checks that the locator resolves each anchor to its new transform; if any resolves
    /// elsewhere, clears the locator's cached lookup dictionaries.
    /// </summary>
    private static void VerifyLocator(ChildLocator locator)
    {
        int bad = 0;
        foreach (var (anchor, _) in Map)
        {
            if (!frames.ContainsKey(anchor))
            {
                continue;
            }
            var t = locator.FindChild(anchor);
            // A failure is an anchor built in this call whose name does not resolve to the new
            // ItemAnchor_ object.
            if (!t || t.name != "ItemAnchor_" + anchor)
            {
                bad++;
            }
        }
        if (bad == 0)
        {
            return;
        }
        // Empties every non-public instance field of ChildLocator whose type implements
        // IDictionary, whatever that field is named.
        foreach (var f in typeof(ChildLocator).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
        {
            if (!typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType))
            {
                continue;
            }
            if (f.GetValue(locator) is System.Collections.IDictionary dict)
            {
                dict.Clear();
            }
        }
        PepsimanPlugin.Log.LogWarning("[Pepsiman] item displays: " + bad + " anchors resolved to the old transforms; cleared the locator cache");
    }

    /// <summary>
    /// Logs which items and equipment have no display in the re-expressed rule set.
    /// </summary>
    private static void Report()
    {
        var missing = new List<string>();
        foreach (var def in ItemCatalog.allItemDefs)
        {
            // Skips null, tierless and hidden items, so they never count as missing.
            if (!def || def.tier == ItemTier.NoTier || def.hidden)
            {
                continue;
            }
            var group = ruleSet.GetItemDisplayRuleGroup(def.itemIndex);
            // A group with null or empty rules counts as having no display.
            if (group.rules == null || group.rules.Length == 0)
            {
                missing.Add(def.name);
            }
        }
        var equipmentMissing = new List<string>();
        foreach (var equip in EquipmentCatalog.equipmentDefs)
        {
            // Only equipment that can drop, is lunar, or is a boss item is checked.
            if (!equip || !(equip.canDrop || equip.isLunar || equip.isBoss))
            {
                continue;
            }
            var group = ruleSet.GetEquipmentDisplayRuleGroup(equip.equipmentIndex);
            if (group.rules == null || group.rules.Length == 0)
            {
                equipmentMissing.Add(equip.name);
            }
        }
        // A comma joins the item and equipment lists only when both lists are non-empty.
        PepsimanPlugin.Log.LogInfo("[Pepsiman] item displays: " + missing.Count + " items and " + equipmentMissing.Count +
            " equipment without a display" + (missing.Count + equipmentMissing.Count > 0
                ? " (" + string.Join(",", missing) + (missing.Count > 0 && equipmentMissing.Count > 0 ? "," : "") + string.Join(",", equipmentMissing) + ")"
                : ""));
    }
}
