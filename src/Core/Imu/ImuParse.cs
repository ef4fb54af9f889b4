/*
 * Parse outcome, with Ok as the zero value.
 */
namespace DualSenseHaptics.Core.Imu
{
    public enum ImuParse
    {
        Ok = 0,

        Unknown = 1,

        Minimal = 2,
    }
}
