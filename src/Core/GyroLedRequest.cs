/*
 * Three-state request whose zero default, NotControlled, is distinct from Off and On.
 */
namespace DualSenseHaptics.Core
{
    public enum GyroLedRequest
    {
        NotControlled = 0,

        Off = 1,

        On = 2,
    }
}
