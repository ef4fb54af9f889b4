/*
 * Trigger side, with Right as the zero default.
 */
namespace DualSenseHaptics.Core
{
    public enum TriggerSide
    {
        Right = 0,

        Left = 1,
    }
}
