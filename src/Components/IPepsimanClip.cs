/*
 * Interface exposing a read-only clip name and a length in seconds.
 */
namespace PepsimanMod.Components
{
    public interface IPepsimanClip
    {
        string ClipName { get; }
        float FitSeconds { get; }
    }
}
