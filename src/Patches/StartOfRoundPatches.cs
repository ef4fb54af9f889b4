/*
 * Postfixes on the round controller fire ship cues and reset haptics when the round object is
 * destroyed. The takeoff and door cues need a living local player, while the fired game-over cues
 * fire without any player check. Each hook has its own safety key.
 */
using DualSenseHaptics.Core;
using HarmonyLib;

namespace DualSenseHaptics.Patches;

/// <summary>
/// Round lifecycle: ship takeoff, the doors opening, the fired game-over and session teardown.
/// </summary>
[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches
{
    private const string LeaveKey = "Haptics.ShipLeave";
    private const string DoorsKey = "Haptics.openingDoorsSequence";
    private const string FiredKey = "Haptics.playersFiredGameOver";
    private const string DestroyKey = "Haptics.StartOfRound.OnDestroy";

    [HarmonyPatch(nameof(StartOfRound.ShipLeave))]
    [HarmonyPostfix]
    private static void AfterShipLeave()
    {
        if (!PatchSafety.Enabled(LeaveKey)) return;

        try
        {
            var p = GameStateReader.LocalPlayer;
            // Players left outside the ship, and dead players, get no takeoff cue; the player must
            // be in the ship room or the elevator.
            if (p != null && !p.isPlayerDead && (p.isInHangarShipRoom || p.isInElevator))
            {
                Haptics.Fire(HapticEvent.ShipTakeoff);
            }
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(LeaveKey, e);
        }
    }

    [HarmonyPatch(nameof(StartOfRound.openingDoorsSequence))]
    [HarmonyPostfix]
    private static void AfterOpeningDoorsSequence()
    {
        if (!PatchSafety.Enabled(DoorsKey)) return;

        try
        {
            var p = GameStateReader.LocalPlayer;
            // Unlike takeoff, any living local player gets the door cue, wherever they stand.
            if (p != null && !p.isPlayerDead) Haptics.Fire(HapticEvent.ShipDoorsOpen);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(DoorsKey, e);
        }
    }

    [HarmonyPatch(nameof(StartOfRound.playersFiredGameOver))]
    [HarmonyPostfix]
    private static void AfterPlayersFiredGameOver()
    {
        if (!PatchSafety.Enabled(FiredKey)) return;

        try
        {
            // Both cues sit in one try block, alarm first. If the alarm throws, the airlock cue is
            // skipped and the failure counts once.
            Haptics.Fire(HapticEvent.FiredAlarm);
            Haptics.Fire(HapticEvent.FiredAirlock);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(FiredKey, e);
        }
    }

    /// <remarks>Return-to-menu destruction resets the haptics for any future session.</remarks>
    [HarmonyPatch(nameof(StartOfRound.OnDestroy))]
    [HarmonyPostfix]
    private static void AfterOnDestroy()
    {
        if (!PatchSafety.Enabled(DestroyKey)) return;
        // The reason string names the trigger; GameNetworkManagerPatches passes "disconnect" for
        // the same reset.
        try { Haptics.HardReset("StartOfRound destroyed"); }
        catch (System.Exception e) { PatchSafety.Fail(DestroyKey, e); }
    }
}
