/*
 * Byte-backed trigger effect codes with explicit values, so each member keeps its number wherever
 * it sits; the members are not declared in numeric order.
 */
namespace DualSenseHaptics.Core.ThirdParty
{
    public enum TriggerEffectType : byte
    {
        Off = 5,

        Feedback = 33,

        Weapon = 37,

        Vibration = 38,

        Bow = 34,

        Galloping = 35,

        Machine = 39,

        Simple_Feedback = 1,

        Simple_Weapon = 2,

        Simple_Vibration = 6,

        Limited_Feedback = 17,

        Limited_Weapon = 18,

        DebugFC = 252,

        DebugFD = 253,

        DebugFE = 254,
    }
}
