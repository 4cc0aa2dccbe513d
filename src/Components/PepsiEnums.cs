/*
 * Two enums, naming three passive kinds and two perk kinds.
 */
namespace PepsimanMod.Components
{
    public enum PassiveKind
    {
        NeverStops,
        CanCollector,
        Hurdler
    }

    public enum PerkKind
    {
        AllIn,
        HitAndRun
    }
}
