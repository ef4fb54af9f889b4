/*
 * Two rumble flag modes, with Classic as the zero default.
 */
namespace DualSenseHaptics.Core
{
    public enum RumbleFlagMode
    {
        Classic = 0,
        V2 = 1,
    }
}
