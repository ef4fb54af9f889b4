using DualSenseHaptics.Core;
using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// The knife hit runs on every client, so the cue is gated on the holder being local; a cancelled hit gives
/// no cue.
/// </summary>
[HarmonyPatch(typeof(KnifeItem))]
internal static class KnifePatches
{
    private const string Key = "Haptics.HitKnife";

    [HarmonyPatch(nameof(KnifeItem.HitKnife))]
    [HarmonyPostfix]
    private static void AfterHitKnife(KnifeItem __instance, bool cancel)
    {
        if (cancel || !PatchSafety.Enabled(Key)) return;

        try
        {
            // When the holder is not local, this runs on a remote client and the cue is skipped.
            if (GameStateReader.IsLocal(__instance.previousPlayerHeldBy)) Haptics.Fire(HapticEvent.KnifeHit);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(Key, e);
        }
    }
}
