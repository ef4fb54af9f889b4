/*
 * Drives gyro aim once per frame. It picks the DualSense to read, runs the hold/toggle mode
 * machine from the bound button, handles calibration requests with a timeout, logs status changes
 * and returns the LED request. It talks to the IMU tap and the look hook only through the static
 * GyroState: Update writes Device, Capturing and Live, and the tap and the look hook read them.
 * ApplyConfig pushes config into GyroState and the buttons. OnDeviceChange only forces a device
 * rescan on the next Update. The first Update that is not Off installs the IMU patches and hooks a
 * per-frame discard of stale deltas into InputSystem.onBeforeUpdate.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using DualSenseHaptics.Core;
using DualSenseHaptics.Core.Imu;
using DualSenseHaptics.Device;
using HarmonyLib;
using Lc.Common;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

namespace DualSenseHaptics.Gyro
{
internal sealed class GyroController
{
    /// <summary>
    /// Read by StartCalibration: a requested calibration that has not snapped within 10 s is
    /// cancelled by HandleCalibration, which shows a failure tip.
    /// </summary>
    internal const float CalibrationTimeoutSeconds = 10f;

    /// <summary>
    /// SelectDevice runs at most once a second, unless ApplyConfig or OnDeviceChange zeroes
    /// _nextDeviceScan, which makes the next Update rescan at once.
    /// </summary>
    private const float DeviceRescanSeconds = 1f;

    private readonly GyroConfig _cfg;
    private readonly Harmony _harmony;
    private readonly IGyroButtons _buttons;
    private readonly GyroModeMachine _mode = new GyroModeMachine();

    private float _nextDeviceScan;
    /// <summary>
    /// LogStatus writes a line only when the pipeline status differs from this value. SelectDevice
    /// resets it to NoData so that a newly selected device logs its status again.
    /// </summary>
    private ImuStatus _loggedStatus;
    /// <summary>
    /// Makes the "gyro unavailable" message appear once. ApplyConfig and a device change clear it.
    /// </summary>
    private bool _loggedUnavailable;
    /// <summary>
    /// The += on onBeforeUpdate would add a second handler on each call, so it runs only once.
    /// </summary>
    private bool _subscribedBeforeUpdate;
    private bool _loggedHookMissing;
    /// <summary>
    /// Starts at -1 so the first frame always discards. After that, repeated onBeforeUpdate calls
    /// in the same frame discard only once.
    /// </summary>
    private int _lastDiscardFrame = -1;

    // Calibrate action: <0 idle, otherwise the timeout deadline.
    private float _calibrationDeadline = -1f;

    /// <summary>
    /// Totals from the previous debug line, so DebugLine prints per-second differences rather than
    /// running totals.
    /// </summary>
    private float _nextDebugLog;
    private long _lastLookCalls;
    private long _lastAccepted;

    internal GyroModeMachine Mode
    {
        get
        {
            return this._mode;
        }
    }

    internal GyroController(GyroConfig cfg, Harmony harmony)
    {
        this._cfg = cfg;
        this._harmony = harmony;
        this._buttons = GyroButtonsFactory.Create(cfg);

        // Runs at construction so GyroState and the mode reflect the config before the first
        // Update.
        this.ApplyConfig();
        Log.Info("[DualSenseHaptics] gyro: Mode=" + cfg.Mode.Value + ", binds from " + this._buttons.Source);
    }

    /// <summary>
    /// Push the current config into the state and the buttons.
    /// </summary>
    internal void ApplyConfig()
    {
        GyroState.Shaper = this._cfg.ToShaperSettings();
        GyroState.Pipeline.Calibrator.Auto = this._cfg.AutoCalibrate.Value;
        this._mode.Mode = this._cfg.Mode.Value;
        this._buttons.Refresh(this._cfg);
        // Clearing the flag lets the unavailable message log again. A zero scan time makes the
        // next Update reselect the device.
        this._loggedUnavailable = false;
        this._nextDeviceScan = 0f;
    }

    internal void OnDeviceChange()
    {
        this._nextDeviceScan = 0f;
    }

    /// <summary>
    /// One frame: device selection, buttons, mode, calibration, logging, debug.
    /// Returns the LED request.
    /// </summary>
    internal GyroLedRequest Update(HapticsEngine engine, IHapticsBackend backend, GameInputs inputs, float now)
    {
        // Off clears both gates, so the tap stops capturing and the look hook passes input
        // through. The silent cancel drops a pending calibration without a failure tip. It returns
        // before the patches are installed.
        if (this._cfg.Mode.Value == GyroMode.Off)
        {
            GyroState.Capturing = false;
            GyroState.Live = false;
            this._mode.Mode = GyroMode.Off;
            this.CancelCalibration(silent: true);
            return GyroLedRequest.NotControlled;
        }
        // The mode is synced every frame, so a config change takes effect even without
        // ApplyConfig.
        this._mode.Mode = this._cfg.Mode.Value;
        this.EnsureInstalled();

        // Example: now = 5.2 runs a scan and sets the next one for 6.2.
        if (now >= this._nextDeviceScan)
        {
            this._nextDeviceScan = now + DeviceRescanSeconds;
            this.SelectDevice(backend);
        }

        var device = GyroState.Device;
        // Capturing gates the IMU tap. It is true only while a device is selected.
        GyroState.Capturing = device != null;
        if (device == null)
        {
            GyroState.Live = false;
            if (!this._loggedUnavailable)
            {
                this._loggedUnavailable = true;
                Log.Info("[DualSenseHaptics] gyro unavailable: no DualSenseGamepadHID (Steam Input?). Steam's own gyro works with Steam Input on.");
            }
            return GyroLedRequest.NotControlled;
        }

        // The hold button counts only while the game has focus. A true result fires the GyroToggle
        // haptic when ToggleRumbleTick is on.
        var toggled = this._mode.Update(this._buttons.GyroHeld && inputs.Focused);
        if (toggled && this._cfg.ToggleRumbleTick.Value)
        {
            engine.Fire(HapticEvent.GyroToggle);
        }

        // Each press sets a new deadline.
        if (this._buttons.CalibratePressed)
        {
            this.StartCalibration(now);
        }
        // HandleCalibration consumes the pipeline's calibration event and then checks the timeout,
        // so it must run every frame after any new request.
        this.HandleCalibration(engine, now);
        this.LogStatus();

        var pipeline = GyroState.Pipeline;
        // The hook needs both the installed transpiler and GyroLook's kill switch to still be
        // enabled.
        var hook = GyroState.LookHookInstalled && GyroLook.Enabled;
        if (!hook && !this._loggedHookMissing)
        {
            this._loggedHookMissing = true;
            Log.Warn("[DualSenseHaptics] gyro: the look hook is not installed ([Gyro] PatchLookInput = false, or the anchor check failed); gyro reads the pad but cannot turn the camera");
        }

        // The LED follows active. Live additionally needs the hook, focus, in-game and no open
        // menu, so the LED can be on while the camera does not move.
        var active = this._mode.Active && pipeline.Usable;
        GyroState.Live = active && hook && inputs.Focused && inputs.InGame && !inputs.MenuOpen;

        // With debug logging on, DebugLine moves _nextDebugLog forward, which limits output to one
        // line a second.
        if (Log.DebugEnabled && now >= this._nextDebugLog)
        {
            this.DebugLine(now);
        }

        // NotControlled leaves the LED to whatever else drives it.
        if (!this._cfg.LedIndicator.Value)
        {
            return GyroLedRequest.NotControlled;
        }
        return active ? GyroLedRequest.On : GyroLedRequest.Off;
    }

    private void EnsureInstalled()
    {
        // Install is idempotent, but the check skips the call after the first time.
        if (!ImuPatches.Installed)
        {
            ImuPatches.Install(this._harmony);
        }
        if (this._subscribedBeforeUpdate)
        {
            return;
        }
        this._subscribedBeforeUpdate = true;
        InputSystem.onBeforeUpdate += this.DiscardStale;
    }

    // A stream that stopped (device unplug, menu pause) must not leak a stale delta into
    // the first look event after the next report.
    private void DiscardStale()
    {
        try
        {
            var frame = UnityEngine.Time.frameCount;
            // Returns if this frame already ran the discard.
            if (frame == this._lastDiscardFrame)
            {
                return;
            }
            this._lastDiscardFrame = frame;
            GyroState.Pipeline.Integrator.Discard();
        }
        catch (Exception e)
        {
            // A failure is caught so it never propagates into the Input System update. WarnOnce
            // reports it once.
            Log.WarnOnce("gyro.discard", "[DualSenseHaptics] gyro: onBeforeUpdate discard failed: " + e.Message);
        }
    }

    private void SelectDevice(IHapticsBackend backend)
    {
        // Prefers the haptics backend's device while it is a DualSenseGamepadHID that is still
        // added. Otherwise it takes the first DualSense found.
        DualSenseGamepadHID selected = null;
        if (backend != null)
        {
            selected = backend.Device as DualSenseGamepadHID;
            if (selected == null || !selected.added)
            {
                selected = null;
            }
        }
        if (selected == null)
        {
            selected = DeviceSelector.FirstDualSense();
        }

        var current = GyroState.Device;
        // With the same instance, the pipeline and logging state are kept.
        if (ReferenceEquals(selected, current))
        {
            return;
        }
        GyroState.Device = selected;
        // From here on, any change of device, including a change to none, resets the pipeline and
        // re-enables the status and unavailable logs.
        GyroState.Pipeline.Reset();
        this._loggedStatus = ImuStatus.NoData;
        this._loggedUnavailable = false;
        GyroState.Transport = ImuTransport.None;

        if (selected != null)
        {
            // The transport comes from the HID capabilities. Anything other than Bluetooth or Usb
            // maps to None.
            var transport = TransportDetector.Decide(HidCapabilities.Parse(selected.description.capabilities));
            GyroState.Transport = transport.Transport == DsTransport.Bluetooth
                ? ImuTransport.Bluetooth
                : (transport.Transport == DsTransport.Usb ? ImuTransport.Usb : ImuTransport.None);
            Log.Info("[DualSenseHaptics] gyro: reading '" + selected.displayName + "' ("
                + GyroState.Transport + ")" + (ImuPatches.UsingOnEventFallback ? " via the onEvent fallback" : ""));
        }
    }

    // ---- calibration -------------------------------------------------------

    private void StartCalibration(float now)
    {
        GyroState.Pipeline.Calibrator.Request();
        // Example: now = 30 gives a deadline of 40.
        this._calibrationDeadline = now + CalibrationTimeoutSeconds;
        Tip("Gyro calibration", "Put the controller down on a flat surface for 2 seconds.");
        Log.Info("[DualSenseHaptics] gyro: calibration requested (waiting for the pad to lie still)");
    }

    private void HandleCalibration(HapticsEngine engine, float now)
    {
        var calibrator = GyroState.Pipeline.Calibrator;
        if (GyroState.Pipeline.TakeCalibrationEvent() == CalibrationEvent.Snapped)
        {
            // A deadline of 0 or more marks a user request. Auto-calibration snaps only log,
            // without a tip or a tick.
            var wasRequested = this._calibrationDeadline >= 0f;
            this._calibrationDeadline = -1f;

            Log.Info("[DualSenseHaptics] gyro: calibrated" + (wasRequested ? " (requested)" : "")
                + " bias=(" + F(calibrator.BiasX) + "," + F(calibrator.BiasY) + "," + F(calibrator.BiasZ) + ")");

            if (wasRequested)
            {
                Tip("Gyro calibrated", "Drift correction updated.");
                if (this._cfg.ToggleRumbleTick.Value)
                {
                    engine.Fire(HapticEvent.GyroToggle);
                }
            }
        }

        // A snap handled just above wins over a timeout on the same frame. The test is strict, so
        // at now = 40 with a deadline of 40 it still waits.
        if (this._calibrationDeadline >= 0f && now > this._calibrationDeadline)
        {
            this.CancelCalibration(silent: false);
        }
    }

    private void CancelCalibration(bool silent)
    {
        // When idle it does nothing, so Off mode's call every frame does not call CancelRequest
        // again.
        if (this._calibrationDeadline < 0f)
        {
            return;
        }
        this._calibrationDeadline = -1f;
        GyroState.Pipeline.Calibrator.CancelRequest();
        if (!silent)
        {
            Tip("Gyro calibration failed", "The controller was not still. Put it down on a table and try again.");
            Log.Info("[DualSenseHaptics] gyro: calibration timed out (the pad never lay still for 1 s)");
        }
    }

    // ---- logging & debug ---------------------------------------------------

    private void LogStatus()
    {
        var status = GyroState.Pipeline.Status;
        if (status == this._loggedStatus)
        {
            return;
        }
        this._loggedStatus = status;

        var pipeline = GyroState.Pipeline;
        // Prefers the transport the pipeline detected and falls back to the one set at selection.
        var transport = pipeline.Transport != ImuTransport.None ? pipeline.Transport : GyroState.Transport;
        var transportLabel = transport == ImuTransport.Bluetooth ? "BT" : (transport == ImuTransport.Usb ? "USB" : "?");

        switch (status)
        {
            case ImuStatus.NoMotion:
                // MinimalReports > 0 tells short 10-byte reports apart from no motion data at all.
                Log.Info("[DualSenseHaptics] gyro: transport=" + transportLabel + " imu=none ("
                    + (pipeline.MinimalReports > 0 ? "10-byte reports" : "no motion data")
                    + "; over Bluetooth motion data starts after the first haptics report)");
                break;
            case ImuStatus.Ok:
                Log.Info("[DualSenseHaptics] gyro: transport=" + transportLabel + " imu=ok rate≈"
                    + pipeline.RateHz.ToString("0", CultureInfo.InvariantCulture) + "Hz bias=("
                    + F(pipeline.Calibrator.BiasX) + "," + F(pipeline.Calibrator.BiasY) + "," + F(pipeline.Calibrator.BiasZ) + ")"
                    + (pipeline.Calibrator.HasBias ? "" : " (not calibrated yet: put the pad down for a second)"));
                break;
            case ImuStatus.LayoutMismatch:
                Log.Warn("[DualSenseHaptics] gyro: layout mismatch (gravity in the gyro bytes); gyro OFF for this device. Please report: " + pipeline);
                break;
            default:
                break;
        }
    }

    private void DebugLine(float now)
    {
        // The next line comes one second later. The counters below are differenced against the
        // previous line.
        this._nextDebugLog = now + 1f;
        var p = GyroState.Pipeline;
        var calls = GyroState.LookCalls;
        var accepted = p.Integrator.Accepted;
        Log.Info("[DualSenseHaptics] gyro debug: " + p
            + " mode=" + this._mode.Mode + " active=" + this._mode.Active + " live=" + GyroState.Live
            + " samples/s=" + (accepted - this._lastAccepted)
            + " lookCalls/s=" + (calls - this._lastLookCalls)
            + " dup=" + p.Integrator.Duplicates + " gaps=" + p.Integrator.Gaps
            + " minimal=" + p.MinimalReports + " hook=" + GyroState.LookHookInstalled
            + " tap=" + (ImuPatches.UsingOnEventFallback ? "onEvent" : "prefixes"));
        this._lastLookCalls = calls;
        this._lastAccepted = accepted;
    }

    // ---- UI helpers --------------------------------------------------------

    private static void Tip(string header, string body)
    {
        try
        {
            // No tip is shown while HUDManager.Instance is null. Any exception is caught and
            // warned about once.
            var hud = HUDManager.Instance;
            if (hud != null)
            {
                hud.DisplayTip(header, body, false, false, "LC_Tip1");
            }
        }
        catch (Exception e)
        {
            Log.WarnOnce("gyro.tip", "[DualSenseHaptics] gyro: could not show a tip: " + e.Message);
        }
    }

    private static string F(float v)
    {
        // Uses one decimal in the invariant culture, for example -1.234 gives "-1.2".
        return v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
}
