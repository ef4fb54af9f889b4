using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// Hard-reset the haptics when a game session ends, whatever the cause (leave, kick, connection failure).
/// </summary>
[HarmonyPatch(typeof(GameNetworkManager))]
internal static class GameNetworkManagerPatches
{
    private const string Key = "Haptics.Disconnect";

    [HarmonyPatch(nameof(GameNetworkManager.Disconnect))]
    [HarmonyPostfix]
    private static void AfterDisconnect()
    {
        if (!PatchSafety.Enabled(Key)) return;
        // Both this reset and the one on StartOfRound destruction can run for the same session
        // end.
        try { Haptics.HardReset("disconnect"); }
        catch (System.Exception e) { PatchSafety.Fail(Key, e); }
    }
}
