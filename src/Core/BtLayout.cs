/*
 * Bluetooth report layout, read on every DsDevice send and passed to the report builder.
 */
namespace DualSenseHaptics.Core
{
    public enum BtLayout
    {
        Kernel = 0,

        Compact = 1,
    }
}
