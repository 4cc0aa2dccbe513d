namespace PepsimanMod.Components
{
    // An animation clip with its timing.
    public interface IPepsimanClip
    {
        // Name of the clip.
        string ClipName { get; }

        // Seconds from cast start to the frame the ability's mechanics fire.
        float FitSeconds { get; }
    }

    // Which of his three passives his body is playing.
    public enum PassiveKind
    {
        /// <summary>
        /// Members are 0, 1 and 2 in this order; reordering changes any stored integer value.
        /// </summary>
        NeverStops, CanCollector, Hurdler
    }
}
