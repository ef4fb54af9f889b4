/*
 * PadInventory holds flags that DeviceSelector.Inventory sets from the added input devices and
 * from an environment variable. IPadFacts lets pad-choice logic ask about device traits through a
 * generic device type.
 */
namespace DualSenseHaptics.Core
{
    public struct PadInventory
    {
        public bool HasDualSenseHid;

        public bool HasXInput;

        public bool HasAnyGamepad;

        public bool SteamVirtualGamepadEnv;
    }

    public interface IPadFacts<in T> where T : class
    {
        bool IsDualSense(T device);

        bool IsXInput(T device);

        bool Present(T device);

        bool HidUsable(T device);
    }
}
