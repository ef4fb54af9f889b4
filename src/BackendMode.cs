/*
 * Backend setting: Off makes DeviceSelector.Select return no backend, and Auto is passed to the
 * pad chooser as a flag.
 */
namespace DualSenseHaptics
{
    internal enum BackendMode
    {
        Auto = 0,

        FallbackOnly = 1,

        Off = 2,
    }
}
