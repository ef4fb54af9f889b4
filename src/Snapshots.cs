using DualSenseHaptics.Core;

namespace DualSenseHaptics;

// The hand-over from the game's Update postfixes to GameStateReader: each postfix writes a whole
// snapshot and the unscaled time it was taken at.
internal static class Snapshots
{
    internal static CruiserInputs Cruiser;
    internal static float CruiserTime = float.NegativeInfinity;

    internal static JetpackInputs Jetpack;
    internal static JetpackItem JetpackSource;
    internal static float JetpackTime = float.NegativeInfinity;

    internal static void Clear()
    {
        Cruiser = default;
        CruiserTime = float.NegativeInfinity;
        Jetpack = default;
        JetpackSource = null;
        JetpackTime = float.NegativeInfinity;
    }
}
