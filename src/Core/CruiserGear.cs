/*
 * Gear states, with Unknown as the zero default value.
 */
namespace DualSenseHaptics.Core
{
    public enum CruiserGear
    {
        Unknown = 0,

        Drive = 1,

        Reverse = 2,

        Park = 3,
    }
}
