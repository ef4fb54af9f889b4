/*
 * Harmony patches on the vehicle controller turn its state into haptic input. The per-frame
 * postfix publishes a CruiserInputs snapshot with a timestamp, while ignition, gear, turbo,
 * destruction and change of driver fire one-shot events. Each handler first checks
 * PatchSafety.Enabled for its own key and passes exceptions to PatchSafety.Fail, so a faulting
 * hook is counted and disabled on its own. The turbo uses a prefix and postfix pair linked through
 * Harmony's __state, and a static timestamp debounces its cue.
 */
using DualSenseHaptics.Core;
using HarmonyLib;
using UnityEngine;

namespace DualSenseHaptics.Patches;

/// <summary>
/// The cruiser, fed from the game's OWN state: engine power percent, drive/reverse, pedals and the car's health.
/// </summary>
[HarmonyPatch(typeof(VehicleController))]
internal static class CruiserPatches
{
    /// <summary>
    /// Failures are counted and hooks disabled per key. The turbo prefix and postfix both use
    /// TurboKey, so they share one counter and are disabled together.
    /// </summary>
    private const string UpdateKey = "Haptics.VehicleController.Update";
    private const string IgnitionKey = "Haptics.SetIgnition";
    private const string GearKey = "Haptics.ShiftToGear";
    private const string TurboKey = "Haptics.UseTurboBoostLocalClient";
    private const string DestroyKey = "Haptics.DestroyCar";
    private const string TakeKey = "Haptics.TakeControlOfVehicle";
    private const string LoseKey = "Haptics.LoseControlOfVehicle";

    internal const float TurboDebounceSeconds = 0.2f;

    /// <summary>
    /// Negative infinity makes the first turbo always pass the debounce, because now minus negative
    /// infinity is positive infinity.
    /// </summary>
    private static float _lastTurbo = float.NegativeInfinity;

    /// <remarks>
    /// Postfix also for the passenger, so the second player in the car feels the cruiser too.
    /// </remarks>
    [HarmonyPatch(nameof(VehicleController.Update))]
    [HarmonyPostfix]
    private static void AfterUpdate(VehicleController __instance)
    {
        // This check runs before the registry lookup, so cars with no local occupant cost only two
        // field reads per frame.
        if (!__instance.localPlayerInControl && !__instance.localPlayerInPassengerSeat) return;
        if (!PatchSafety.Enabled(UpdateKey)) return;

        try
        {
            Snapshots.Cruiser = new CruiserInputs
            {
                InControl = __instance.localPlayerInControl,
                Passenger = __instance.localPlayerInPassengerSeat,
                Ignition = __instance.ignitionStarted,
                Destroyed = __instance.carDestroyed,
                GasPressed = __instance.drivePedalPressed,
                BrakePressed = __instance.brakePedalPressed,
                Gear = MapGear(__instance.gear),
                Rpm01 = CruiserInputs.NormalizeRpm(
                    __instance.EngineRPM,
                    CruiserInputs.FullRpm(__instance.engineIntensityPercentage)),
                EngineRpm = __instance.EngineRPM,
                // overall speed (m/s)
                Speed = __instance.averageVelocity.magnitude,
                Health01 = CruiserInputs.HealthFraction(__instance.carHP, __instance.baseCarHP),
            };
            // This records when the snapshot was last written. Nothing here clears
            // Snapshots.Cruiser, so after the player leaves the car the last snapshot stays and
            // only this time stops advancing.
            Snapshots.CruiserTime = UnityEngine.Time.unscaledTime;
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(UpdateKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.SetIgnition))]
    [HarmonyPostfix]
    private static void AfterSetIgnition(VehicleController __instance, bool started)
    {
        // Only a switch to started gives a cue; a call with started false returns before the
        // registry is consulted.
        if (!started || !PatchSafety.Enabled(IgnitionKey)) return;

        try
        {
            // Only the driver gets this cue; a passenger gets none.
            if (__instance.localPlayerInControl) Haptics.Fire(HapticEvent.IgnitionStart);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(IgnitionKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.ShiftToGear))]
    [HarmonyPostfix]
    private static void AfterShiftToGear(VehicleController __instance)
    {
        if (!PatchSafety.Enabled(GearKey)) return;

        try
        {
            if (__instance.localPlayerInControl) Haptics.Fire(HapticEvent.GearShift);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(GearKey, e);
        }
    }

    /// <remarks>
    /// The turbo spends a boost, so the boost count must be read BEFORE the vanilla call. The 0.2s debounce
    /// guards against a burst of calls.
    /// </remarks>
    [HarmonyPatch(nameof(VehicleController.UseTurboBoostLocalClient))]
    [HarmonyPrefix]
    private static void BeforeUseTurboBoostLocalClient(
        VehicleController __instance,
        int ___turboBoosts,
        out bool __state)
    {
        __state = false;
        if (!PatchSafety.Enabled(TurboKey)) return;

        try
        {
            // The vanilla call spends the boost. On the last boost the count is 1 here and 0
            // afterwards, so a read in the postfix would drop that cue.
            __state = __instance.localPlayerInControl && ___turboBoosts > 0 && __instance.ignitionStarted;
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(TurboKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.UseTurboBoostLocalClient))]
    [HarmonyPostfix]
    private static void AfterUseTurboBoostLocalClient(bool __state)
    {
        if (!__state || !PatchSafety.Enabled(TurboKey)) return;

        try
        {
            var now = UnityEngine.Time.unscaledTime;
            // For example, calls at 5.00 and 5.10 give 0.10 < 0.2, so the second is skipped.
            // _lastTurbo stays 5.00, so a call at 5.25 passes.
            if (now - _lastTurbo < TurboDebounceSeconds) return;
            _lastTurbo = now;

            Haptics.Fire(HapticEvent.TurboBoost);
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(TurboKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.DestroyCar))]
    [HarmonyPostfix]
    private static void AfterDestroyCar(VehicleController __instance)
    {
        if (!PatchSafety.Enabled(DestroyKey)) return;

        try
        {
            // Unlike ignition and gear, this cue also reaches the passenger.
            if (__instance.localPlayerInControl || __instance.localPlayerInPassengerSeat)
            {
                Haptics.Fire(HapticEvent.CarDestroyed);
            }
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(DestroyKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.TakeControlOfVehicle))]
    [HarmonyPostfix]
    private static void AfterTakeControlOfVehicle()
    {
        if (!PatchSafety.Enabled(TakeKey)) return;

        try
        {
            // No local-player check is made here, unlike the hooks above.
            Haptics.TookWheel();
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(TakeKey, e);
        }
    }

    [HarmonyPatch(nameof(VehicleController.LoseControlOfVehicle))]
    [HarmonyPostfix]
    private static void AfterLoseControlOfVehicle()
    {
        if (!PatchSafety.Enabled(LoseKey)) return;

        try
        {
            Haptics.LeftWheel();
        }
        catch (System.Exception e)
        {
            PatchSafety.Fail(LoseKey, e);
        }
    }

    /// <summary>
    /// Any gear value other than these three maps to Unknown instead of throwing.
    /// </summary>
    internal static CruiserGear MapGear(CarGearShift gear) => gear switch
    {
        CarGearShift.Drive => CruiserGear.Drive,
        CarGearShift.Reverse => CruiserGear.Reverse,
        CarGearShift.Park => CruiserGear.Park,
        _ => CruiserGear.Unknown,
    };
}
