/*
 * Four-member enum whose declaration order fixes the underlying values 0 to 3.
 */
namespace PepsimanMod.Modules
{
    public enum ScepterKind
    {
        Machine,
        Barricade,
        Rush,
        Truck
    }
}
