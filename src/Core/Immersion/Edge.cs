/*
 * Transition direction, with None at zero for no change.
 */
namespace DualSenseHaptics.Core.Immersion
{
    public enum Edge
    {
        None = 0,

        Rising = 1,

        Falling = 2,
    }
}
