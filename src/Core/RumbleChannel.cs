/*
 * Continuous rumble channel identifiers, numbered from zero upward.
 */
namespace DualSenseHaptics.Core
{
    public enum RumbleChannel
    {
        ShakeConstant = 0,

        Jetpack = 1,

        Engine = 2,

        WalkieStatic = 3,

        EarsRinging = 4,
    }
}
