/*
 * Held item kinds, with None as the zero default and Other as the catch-all.
 */
namespace DualSenseHaptics.Core
{
    public enum HeldItemKind
    {
        None = 0,

        Other = 1,

        Melee = 2,

        Jetpack = 3,
    }
}
