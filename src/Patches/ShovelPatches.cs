using DualSenseHaptics.Core;
using GameNetcodeStuff;
using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// The swing fires when the animation begins both locally and remotely, so it is gated on the HOLDER being local.
/// The hit is gated the same way.
/// </summary>
[HarmonyPatch(typeof(Shovel))]
internal static class ShovelPatches
{
    private const string SwingKey = "Haptics.SwingShovel";
    private const string HitKey = "Haptics.HitShovel";

    [HarmonyPatch(nameof(Shovel.SwingShovel))]
    [HarmonyPostfix]
    private static void AfterSwingShovel(
        bool cancel,
        PlayerControllerB ___previousPlayerHeldBy)
    {
        // A cancelled swing gives no cue and skips the registry lookup.
        if (cancel || !PatchSafety.Enabled(SwingKey)) return;

        try
        {
            // The holder is read from the private previous-holder field, which Harmony injects.
            if (GameStateReader.IsLocal(___previousPlayerHeldBy)) Haptics.Fire(HapticEvent.ShovelSwing);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(SwingKey, e);
        }
    }

    [HarmonyPatch(nameof(Shovel.HitShovel))]
    [HarmonyPostfix]
    private static void AfterHitShovel(
        bool cancel,
        PlayerControllerB ___previousPlayerHeldBy)
    {
        if (cancel || !PatchSafety.Enabled(HitKey)) return;

        try
        {
            // The hit is gated on the same previous holder as the swing, so the swing and hit cues
            // always come from one player.
            if (GameStateReader.IsLocal(___previousPlayerHeldBy)) Haptics.Fire(HapticEvent.ShovelHit);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(HitKey, e);
        }
    }
}
