/*
 * IMU link type, with None as the zero default.
 */
namespace DualSenseHaptics.Core.Imu
{
    public enum ImuTransport
    {
        None = 0,

        Usb = 1,

        Bluetooth = 2,
    }
}
