// Stand-in for RoR2BepInExPack: SaferAchievementManager's collection event (the game's
// achievement collection raises it through InvokeCollectAchievementDefs) and the game asset path constants the mod names.
using System;
using System.Collections.Generic;
using RoR2;

namespace RoR2BepInExPack.VanillaFixes
{
    public static class SaferAchievementManager
    {
        public static event Action<List<string>, Dictionary<string, AchievementDef>, List<AchievementDef>> OnCollectAchievementDefs;

        // Called by AchievementManager once it has collected the attribute-declared defs, so mods can add theirs.
        public static void InvokeCollectAchievementDefs(List<string> identifiers, Dictionary<string, AchievementDef> map, List<AchievementDef> defs) =>
            OnCollectAchievementDefs?.Invoke(identifiers, map, defs);
    }
}

namespace RoR2BepInExPack
{
    public static class GameAssetPathsBetter
    {
        public static class RoR2_Base_Commando
        {
            public const string matCommandoDualies_mat = "RoR2/Base/Commando/matCommandoDualies.mat";
        }
    }
}
