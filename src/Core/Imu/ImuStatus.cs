/*
 * IMU status states, with NoData as the zero default.
 */
namespace DualSenseHaptics.Core.Imu
{
    public enum ImuStatus
    {
        NoData = 0,

        NoMotion = 1,

        Checking = 2,

        Ok = 3,

        LayoutMismatch = 4,
    }
}
