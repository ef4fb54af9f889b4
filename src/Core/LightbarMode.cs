/*
 * Lightbar source setting, with Off as the zero default.
 */
namespace DualSenseHaptics.Core
{
    public enum LightbarMode
    {
        Off = 0,

        Health = 1,

        CruiserHp = 2,

        Static = 3,
    }
}
