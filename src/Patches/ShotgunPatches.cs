using DualSenseHaptics.Core;
using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// The shot gives a cue only while the gun is held and its holder is the local player.
/// </summary>
[HarmonyPatch(typeof(ShotgunItem))]
internal static class ShotgunPatches
{
    private const string Key = "Haptics.ShootGun";

    [HarmonyPatch(nameof(ShotgunItem.ShootGun))]
    [HarmonyPostfix]
    private static void AfterShootGun(ShotgunItem __instance)
    {
        if (!PatchSafety.Enabled(Key)) return;

        try
        {
            // Checking isHeld first keeps a shot from a gun that has been dropped from producing a
            // cue.
            if (__instance.isHeld && GameStateReader.IsLocal(__instance.playerHeldBy))
            {
                Haptics.Fire(HapticEvent.ShotgunFire);
            }
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(Key, e);
        }
    }
}
