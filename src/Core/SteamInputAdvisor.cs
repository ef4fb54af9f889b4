namespace DualSenseHaptics.Core;

/// <summary>
/// The Steam Input advisory. With Steam Input on, the game receives Steam's virtual pad
/// instead of the DualSense, so adaptive triggers and lightbar are lost while rumble still
/// works. Steam Input can only be turned off per game in Steam, not from inside the game.
/// </summary>
public static class SteamInputAdvisor
{
    /// <summary>
    /// Title paired with HintBody for the in-game notice.
    /// </summary>
    public const string HintHeader = "DualSenseHaptics";

    /// <summary>
    /// Short in-game text; LogHint carries the full settings path for the log.
    /// </summary>
    public const string HintBody =
        "DualSense owners: disable Steam Input for Lethal Company (Steam > Properties > Controller) " +
        "to get adaptive triggers and lightbar. Rumble works either way.";

    /// <summary>
    /// Log text, including the note that Steam may overwrite lightbar and rumble.
    /// </summary>
    public const string LogHint =
        "Disable Steam Input for LC to get adaptive triggers and lightbar " +
        "(Steam > Lethal Company > Properties > Controller > Disable Steam Input). " +
        "With Steam Input on, the game gets Steam's virtual pad (rumble only), and Steam may also " +
        "overwrite the DualSense's lightbar and rumble.";

    /// <summary>
    /// True when <paramref name="inv"/> indicates a DualSense behind Steam Input: a DualSense
    /// HID interface together with an XInput pad, or no DualSense HID interface but a gamepad
    /// while Steam's virtual gamepad environment is set.
    /// </summary>
    public static bool ShouldShowHint(PadInventory inv)
        => (inv.HasDualSenseHid && inv.HasXInput)
        || (!inv.HasDualSenseHid && inv.HasAnyGamepad && inv.SteamVirtualGamepadEnv);

    /// <summary>One-line diagnostic summary of an inventory.</summary>
    public static string Describe(PadInventory inv)
        => "dualsenseHid=" + inv.HasDualSenseHid
           + " xinput=" + inv.HasXInput
           + " anyGamepad=" + inv.HasAnyGamepad
           + " SteamVirtualGamepadInfo=" + (inv.SteamVirtualGamepadEnv ? "set" : "unset");
}
