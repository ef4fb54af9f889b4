/*
 * Layout check verdict, with Unknown as the zero default.
 */
namespace DualSenseHaptics.Core.Imu
{
    public enum LayoutVerdict
    {
        Unknown = 0,

        Ok = 1,

        Mismatch = 2,
    }
}
