using System;
using DualSenseHaptics.Core.Imu;
using Lc.Common;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// The two entry points into the gyro pipeline: the Harmony prefixes
/// (<see cref="ImuPatches"/>) call <see cref="CaptureRaw"/> on every DualSense report
/// for the binary report format, and <see cref="OnEvent"/> (InputSystem.onEvent) is the
/// fallback when the prefixes are unavailable.
/// </summary>
internal static class ImuTap
{
    private const string Key = "Gyro.ImuTap";
    private const int MaxFailures = 25;

    /// <summary>
    /// Stored as a FourCC so the format check compares a value, not text.
    /// </summary>
    private static readonly FourCC HidFormat = new FourCC('H', 'I', 'D', ' ');

    private static int _failures;
    private static bool _disabled;

    /// <summary>
    /// Called for every DualSense report from the two prefixes. Skips non-HID state
    /// events early (this runs on the game thread). No-op while the onEvent fallback is used,
    /// which already sees every report.
    /// </summary>
    internal static unsafe void CaptureRaw(InputDevice device, InputEventPtr eventPtr)
    {
        // Gates sit outside the try so rejecting another device or an idle state costs no
        // exception setup.
        if (_disabled || ImuPatches.UsingOnEventFallback || !GyroState.Capturing || !ReferenceEquals(device, GyroState.Device))
        {
            return;
        }
        try
        {
            // Other event types, such as delta events, carry no whole report and are skipped.
            if (!eventPtr.valid || eventPtr.type != StateEvent.Type)
            {
                return;
            }
            var e = StateEvent.From(eventPtr);
            if (e->stateFormat != HidFormat)
            {
                // Binary DS reports only arrive as HID state events.
                return;
            }
            // The span points into the event buffer and is valid only during this call; OnReport
            // must not keep it.
            GyroState.Pipeline.OnReport(new ReadOnlySpan<byte>(e->state, (int)e->stateSizeInBytes));
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>
    /// The InputSystem.onEvent fallback: HID-format binary reports through the detector,
    /// other state events by content size. No-op while the prefixes are installed.
    /// </summary>
    internal static unsafe void OnEvent(InputEventPtr eventPtr, InputDevice device)
    {
        if (_disabled || !GyroState.Capturing || !ReferenceEquals(device, GyroState.Device))
        {
            return;
        }
        // With the prefixes installed every report already went through CaptureRaw; handling it
        // here too would feed each sample twice.
        if (!ImuPatches.UsingOnEventFallback)
        {
            return;
        }
        try
        {
            if (!eventPtr.valid || eventPtr.type != StateEvent.Type)
            {
                return;
            }
            var e = StateEvent.From(eventPtr);
            var span = new ReadOnlySpan<byte>(e->state, (int)e->stateSizeInBytes);
            if (e->stateFormat == HidFormat)
            {
                GyroState.Pipeline.OnReport(span);
            }
            else
            {
                // Non-HID events have no report id, so report size and the detected transport
                // choose the layout.
                GyroState.Pipeline.OnReportBySize(span, GyroState.Transport);
            }
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    private static void Fail(Exception e)
    {
        _failures++;
        if (_failures == 1)
        {
            Log.Error("[DualSenseHaptics] [" + Key + "] threw (the game is unaffected): " + e);
        }
        // Disabling after 25 failures is permanent for the session and shared by the prefixes and
        // the onEvent fallback.
        if (_failures < MaxFailures)
        {
            return;
        }
        _disabled = true;
        ReflectionGuard.Disable(Key, _failures + " exceptions (first one logged above); gyro has no motion data");
    }
}
}
