using RoR2;
using RoR2.Achievements;

namespace PepsimanMod.Modules
{
    // Unlock: win a run as Pepsiman on Monsoon or a harder difficulty.
    [RegisterAchievement("PepsimanPepsiTruck", "Skills.Pepsiman.PepsiTruck", null, 0u)]
    public class PepsiTruckAchievement : BaseEndingAchievement
    {
        /// <summary>
        /// The body name must match the registered body, or no body index is found and the
        /// requirement never passes.
        /// </summary>
        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex("PepsimanBody");

        /// <summary>
        /// Granted only on a winning ending while the run's difficulty index is at least Hard, so
        /// Monsoon and any harder index count.
        /// </summary>
        public override bool ShouldGrant(RunReport runReport) =>
            base.meetsBodyRequirement
            && runReport.gameEnding
            && runReport.gameEnding.isWin
            && Run.instance && Run.instance.selectedDifficulty >= DifficultyIndex.Hard;
    }

    // Mastery unlock: clear the game as Pepsiman on Monsoon.
    [RegisterAchievement("PepsimanClearGameMonsoon", "Skins.Pepsiman.Original", null, 0u)]
    public class PepsimanMasteryAchievement : BasePerSurvivorClearGameMonsoonAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex("PepsimanBody");
    }
}
