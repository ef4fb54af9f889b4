/*
 * Three-way trigger setting, with Auto as the zero default.
 */
namespace DualSenseHaptics.Core
{
    public enum CruiserTriggerMode
    {
        Auto = 0,

        On = 1,

        Off = 2,
    }
}
