/*
 * Postfixes on the HUD's camera shake: each start passes its preset through Map to Haptics.Shake,
 * and each stop calls Haptics.StopShake. The two hooks have separate safety keys, so one can be
 * disabled while the other keeps running.
 */
using DualSenseHaptics.Core;
using HarmonyLib;
using UnityEngine;

namespace DualSenseHaptics.Patches;

/// <summary>
/// Mirrors the game's camera shake presets onto the controller; <c>StopShakingCamera</c> stops the haptic shake
/// as well.
/// </summary>
[HarmonyPatch(typeof(HUDManager))]
internal static class HudManagerPatches
{
    private const string ShakeKey = "Haptics.ShakeCamera";
    private const string StopKey = "Haptics.StopShakingCamera";

    [HarmonyPatch(nameof(HUDManager.ShakeCamera))]
    [HarmonyPostfix]
    private static void AfterShakeCamera(ScreenShakeType shakeType)
    {
        if (!PatchSafety.Enabled(ShakeKey)) return;

        try
        {
            // Map returns null for any preset outside the five listed, and such a shake produces
            // no haptic shake.
            var kind = Map(shakeType);
            if (kind.HasValue) Haptics.Shake(kind.Value);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(ShakeKey, e);
        }
    }

    [HarmonyPatch(nameof(HUDManager.StopShakingCamera))]
    [HarmonyPostfix]
    private static void AfterStopShakingCamera()
    {
        if (!PatchSafety.Enabled(StopKey)) return;

        try
        {
            // StopShake is called on every stop, whether or not a haptic shake was started before.
            Haptics.StopShake();
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(StopKey, e);
        }
    }

    internal static ShakeKind? Map(ScreenShakeType t) => t switch
    {
        ScreenShakeType.Small => ShakeKind.Small,
        ScreenShakeType.Big => ShakeKind.Big,
        ScreenShakeType.Long => ShakeKind.Long,
        ScreenShakeType.VeryStrong => ShakeKind.VeryStrong,
        ScreenShakeType.Constant => ShakeKind.Constant,
        _ => null,
    };
}
