/*
 * Pad link type; DeviceSelector rejects a pad for raw HID output when its transport is Unknown.
 */
namespace DualSenseHaptics.Core
{
    public enum DsTransport
    {
        Unknown = 0,

        Usb = 1,

        Bluetooth = 2,
    }
}
