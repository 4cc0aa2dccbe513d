// Stand-ins for the R2API modules the mod depends on (RecalculateStatsAPI, LanguageAPI, PrefabAPI):
// each is a loadable plugin under its R2API GUID, plus the static API the mod calls.
using System;
using BepInEx;
using UnityEngine;

namespace R2API
{
    // Stats: CharacterBody.RecalculateStats (game side) calls Collect and applies the sums it returns.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class RecalculateStatsAPI : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";
        public const string PluginName = "R2API.RecalculateStats";
        public const string PluginVersion = "1.4.0";

        public delegate void StatHookEventHandler(RoR2.CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        // Additions to the body's stats; the game adds them up as R2API does:
        // stat = (base + level stat * (level - 1) + xAdd) * (1 + xMultAdd), move speed also / (1 + moveSpeedReductionMultAdd),
        // armor + armorAdd, cooldown scale * (1 + cooldownMultAdd) * (1 + <slot>CooldownMultAdd).
        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd, critAdd, armorAdd;
            public float baseJumpPowerAdd, jumpPowerMultAdd;
            public float cooldownMultAdd, primaryCooldownMultAdd, secondaryCooldownMultAdd, utilityCooldownMultAdd, specialCooldownMultAdd;
        }

        // Runs every handler on fresh args; a throwing handler is logged and the rest still run.
        public static StatHookEventArgs Collect(RoR2.CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients == null) return args;
            foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
            {
                try { h(body, args); }
                catch (Exception e) { log.LogError(e); }
            }
            return args;
        }

        static readonly BepInEx.Logging.ManualLogSource log = new BepInEx.Logging.ManualLogSource(PluginName);
    }

    // Tokens: each goes to the game's Language as a string for every language.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class LanguageAPI : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public const string PluginName = "R2API.Language";
        public const string PluginVersion = "1.0.1";

        public static void Add(string key, string value) => RoR2.Language.SetGlobalString(key, value);
    }

    // Prefabs: a copy kept under one inactive holder object, so it never runs in the scene and
    // serves as a template for Instantiate.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class PrefabAPI : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        public const string PluginName = "R2API.Prefab";
        public const string PluginVersion = "1.0.4";

        static GameObject holder;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("ClonedPrefabsParent");
                holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return clone;
        }
    }
}
