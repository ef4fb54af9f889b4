/*
 * Runs the haptics pipeline from LateUpdate through Step, which tracks the current gamepad, picks
 * a backend on device changes or once a second, reads game state into the shared GameInputs,
 * decides the cruiser trigger policy once per wheel occupancy, updates the gyro, ticks the engine
 * and applies the resulting state to the backend. Focus loss, scene changes, quit, destruction and
 * repeated frame errors all go through HardReset or a blocking send, so the pad receives a reset
 * state. Create must be used: AddComponent runs Awake, which publishes Instance, before Init
 * builds the Engine, so Engine is null until Init returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DualSenseHaptics.Core;
using DualSenseHaptics.Device;
using DualSenseHaptics.Gyro;
using DualSenseHaptics.Patches;
using Lc.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DualSenseHaptics;

// Drives the pipeline once per rendered frame from LateUpdate. Owns backend
// selection, focus and scene-change resets, the periodic device rescan, and
// the one-time Steam Input hint shown once the game HUD is up.
internal sealed class HapticsRunner : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. The static Haptics helpers reach the engine through it and do nothing while it
    /// is null.
    /// </summary>
    internal static HapticsRunner Instance { get; private set; }

    /// <summary>
    /// PatchSafety key for the per-frame step. Once it is disabled, LateUpdate does nothing.
    /// </summary>
    const string Key = "Runner.LateUpdate";
    const string GyroKey = "Gyro.Controller";
    /// <summary>
    /// Seconds between SelectBackend calls when no device event has arrived.
    /// </summary>
    const float RescanInterval = 1f;

    PluginConfig _cfg;
    IHapticsBackend _backend;
    GyroController _gyro;
    readonly GameInputs _inputs = new();
    float _nextScan;
    bool _wasInGame;
    float _inGameSince;
    bool _hintPending;
    float _nextHintTry;
    /// <summary>
    /// Starts true so the first frames are read as focused before any focus callback arrives.
    /// </summary>
    bool _focused = true;
    /// <summary>
    /// Starts true so the first Step selects a backend at once and treats it as a device change,
    /// which logs the inventory and checks the hint.
    /// </summary>
    bool _rescan = true;
    bool _cruiserEvaluated;   // decision made for this vehicle occupancy
    string _lastInventory = "";
    /// <summary>
    /// Holds the backend descriptions already logged; a repeated description is logged again only
    /// with debug logging on.
    /// </summary>
    readonly HashSet<string> _loggedBackends = new(StringComparer.Ordinal);
    bool _quitting;
    /// <summary>
    /// True once the blocking reset at quit succeeded. OnDestroy then skips its own reset, and
    /// HardReset stops after resetting the engine.
    /// </summary>
    bool _releasedOnQuit;
    /// <summary>
    /// Gamepad.current as seen on the last frame, together with the time it became current;
    /// SelectBackend uses its age as a debounce.
    /// </summary>
    UnityEngine.InputSystem.Gamepad _seenPad;
    float _seenPadSince;
    float _nextTuneLog;

    internal HapticsEngine Engine { get; private set; }
    internal IHapticsBackend Backend => _backend;

    internal static HapticsRunner Create(PluginConfig cfg, HarmonyLib.Harmony gyroHarmony)
    {
        var go = new GameObject("DualSenseHaptics.Runner");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        var runner = go.AddComponent<HapticsRunner>();
        runner.Init(cfg, gyroHarmony);
        return runner;
    }

    void Init(PluginConfig cfg, HarmonyLib.Harmony gyroHarmony)
    {
        _cfg = cfg;
        // Item effects start on R2; OnEnteredGame rebuilds the settings from the actual
        // ActivateItem binding.
        Engine = new HapticsEngine(cfg.ToSettings(TriggerSide.Right), null, 24301);
        cfg.Changed += OnConfigChanged;
        // If the gyro fails to start, _gyro stays null and UpdateGyro returns NotControlled every
        // frame.
        try { _gyro = new GyroController(cfg.Gyro, gyroHarmony); }
        catch (Exception e) { Log.Error("[DualSenseHaptics] gyro could not start (haptics unaffected): " + e); }
    }

    void Awake()
    {
        Instance = this;
        InputSystem.onDeviceChange += OnDeviceChange;
        SceneManager.activeSceneChanged += OnSceneChanged;
    }

    void OnDestroy()
    {
        // Avoids a second blocking reset after the quit-time release has already succeeded.
        if (!_releasedOnQuit) HardReset("runner destroyed", blocking: true);
        InputSystem.onDeviceChange -= OnDeviceChange;
        SceneManager.activeSceneChanged -= OnSceneChanged;
        if (_cfg != null) _cfg.Changed -= OnConfigChanged;
        // Cleared only when it still points here, so a newer runner's registration survives.
        if (Instance == this) Instance = null;
    }

    void OnApplicationQuit()
    {
        _quitting = true;
        _releasedOnQuit = HardReset("application quit", blocking: true);
    }

    void OnApplicationFocus(bool hasFocus)
    {
        try
        {
            _focused = hasFocus;
            // Engine is null before Init runs; during quit, OnApplicationQuit has already sent the
            // reset.
            if (_backend == null || Engine == null || _quitting) return;
            if (!hasFocus)
            {
                // Release synchronously while the handle is still usable;
                // ForceResend covers coming back.
                _inputs.Focused = false;
                // Focused is cleared before a zero-delta Tick, so the engine builds its unfocused
                // state without advancing time.
                if (!_backend.SendBlocking(Engine.Tick(0f, _inputs)))
                    Log.WarnOnce("focus.release", "[DualSenseHaptics] " + _backend.Name
                        + ": focus-loss release rejected (the Input System may have disabled the pad in the background); retrying each frame while the game runs.");
            }
            else
            {
                // _focused is already true; the next Step passes it into the inputs through
                // GameStateReader.
                _backend.ForceResend();
            }
        }
        catch (Exception e) { PatchSafety.Fail("Runner.Focus", e); }
    }

    void LateUpdate()
    {
        if (_quitting || !PatchSafety.Enabled(Key)) return;
        try { Step(); }
        catch (Exception e)
        {
            PatchSafety.Fail(Key, e);
            // Once repeated failures have disabled the key, a final blocking reset keeps the pad
            // from holding its last effect.
            if (!ReflectionGuard.IsEnabled(Key)) HardReset("runner disabled after repeated errors", blocking: true);
        }
    }

    void Step()
    {
        // Unscaled time keeps the scan, hint and log timers running while timeScale changes.
        float now = Time.unscaledTime;

        var current = UnityEngine.InputSystem.Gamepad.current;
        if (current != _seenPad) { _seenPad = current; _seenPadSince = now; }

        if (_rescan || now >= _nextScan)
        {
            // For example, a scan at now=5.2 schedules the next one for 6.2; a device event forces
            // an earlier one.
            _nextScan = now + RescanInterval;
            SelectBackend(deviceChanged: _rescan, now);
            _rescan = false;
        }

        GameStateReader.Read(_inputs, _focused, Engine.Settings);

        // Entry and exit are detected as edges against the previous frame, after this frame's
        // state has been read.
        if (_inputs.InGame && !_wasInGame) OnEnteredGame(now);
        if (!_inputs.InGame && _wasInGame) Snapshots.Clear();
        _wasInGame = _inputs.InGame;

        bool debugLog = _cfg.DebugLog.Value;

        // Runs at most once per occupancy; the wheel events, HardReset and config changes clear
        // the flag.
        if (_inputs.Cruiser.InControl && !_cruiserEvaluated)
            EvaluateCruiserTriggers();
        // The gyro runs before Tick so its LED request is part of the inputs the engine ticks on.
        _inputs.GyroLed = UpdateGyro(now);

        // The engine ticks even with no backend; the state is then simply not applied.
        DsState state = Engine.Tick(Time.unscaledDeltaTime, _inputs);
        _backend?.Apply(state, now);

        // The hint waits 8 seconds after game entry and for a live player; ShowHint then spaces
        // its retries 3 seconds apart.
        if (_hintPending && _inputs.InGame && !_inputs.Dead
            && now - _inGameSince > 8f && now >= _nextHintTry)
            ShowHint(now);

        if (debugLog && now >= _nextTuneLog) LogTuning(now);
    }

    GyroLedRequest UpdateGyro(float now)
    {
        if (_gyro == null || !PatchSafety.Enabled(GyroKey)) return GyroLedRequest.NotControlled;
        try { return _gyro.Update(Engine, _backend, _inputs, now); }
        catch (Exception e)
        {
            PatchSafety.Fail(GyroKey, e);
            GyroState.Live = false;
            return GyroLedRequest.NotControlled;
        }
    }

    // Debug-log, once a second, the immersion inputs and the inputs that drive
    // the engine rev, the speed band, and the Jetpack thrust layer, so band
    // edges can be tuned from logs alone.
    void LogTuning(float now)
    {
        var c = _inputs.Cruiser;
        var j = _inputs.Jetpack;
        bool cruiser = c.InControl;
        bool jet = _inputs.HeldItem == HeldItemKind.Jetpack && j.Held;
        bool immersion = _inputs.InGame && !_inputs.Dead
            && (_inputs.FearLevel > 0.05f || (_inputs.HeartbeatPlaying && Engine.Heartbeat.Detector.Active)
                || _inputs.Insanity01 > 0.5f
                || _inputs.WalkieRx || _inputs.WalkieTx || _inputs.EarsRingingTimer > 0f
                || _inputs.HauntVolume > 0f);

        // Immersion lines have their own one-second throttle, so they are logged even when neither
        // the cruiser nor the jetpack is active.
        if (immersion && now >= _nextImmersionLog)
        {
            _nextImmersionLog = now + 1f;
            // Approximates reports per second as the TotalSent delta since the last immersion
            // line, about a second earlier; it is 0 for other backends.
            int total = (_backend as DsDevice)?.Scheduler.TotalSent ?? 0;
            Log.Info("[DualSenseHaptics] immersion: " + ImmersionReader.Describe(_inputs, Engine)
                     + (_backend is DsDevice ? " reports/s=" + (total - _lastSentCount) : ""));
            _lastSentCount = total;
        }
        // _nextTuneLog advances only when a tune line is written, so the check repeats every frame
        // until the cruiser or the jetpack is active.
        if (!cruiser && !jet) return;
        _nextTuneLog = now + 1f;
        var fmt = CultureInfo.InvariantCulture;
        string msg = "[DualSenseHaptics] tune:";
        if (cruiser)
            msg += " cruiser rpm=" + c.EngineRpm.ToString("F0", fmt) + " rpm01=" + c.Rpm01.ToString("F2", fmt)
                   + " speed=" + c.Speed.ToString("F1", fmt) + " gas=" + c.GasPressed + " brake=" + c.BrakePressed
                   + " gear=" + c.Gear + " ignition=" + c.Ignition
                   + " triggers=" + Engine.CruiserDecision.Enabled;
        if (jet)
            msg += " jetpack active=" + j.Active + " power=" + j.RawPower.ToString("F1", fmt)
                   + " power01=" + j.Power01.ToString("F2", fmt) + " battery=" + j.Battery01.ToString("F2", fmt);
        Log.Info(msg);
    }

    // Entering or leaving the cruiser can mean a new vehicle; evaluate again.
    internal void OnTookWheel()
    {
        _cruiserEvaluated = false;
        EvaluateCruiserTriggers();
    }

    internal void OnLeftWheel()
    {
        _cruiserEvaluated = false;
        // A NegativeInfinity timestamp makes the stored cruiser snapshot older than any time the
        // code compares against.
        Snapshots.Cruiser = default;
        Snapshots.CruiserTime = float.NegativeInfinity;
        _backend?.ForceResend();
    }

    int _lastSentCount;
    float _nextImmersionLog;

    // Stop all haptics and send the reset state to the pad. Used on scene
    // changes and as the backstop when the runner itself is torn down.
    // `blocking` is for backstops only; a missed per-frame send heals on the
    // next clean send.
    internal bool HardReset(string why, bool blocking = false)
    {
        // A failure must not skip the remaining steps or leak into the caller,
        // and Snapshots must clear unconditionally.
        try
        {
            // Snapshots are cleared before the Engine check, so they clear even before Init has
            // run.
            Snapshots.Clear();
            _cruiserEvaluated = false;
            // With no engine there is nothing to send, which counts as success.
            if (Engine == null) return true;
            var d = Engine.HardReset();
            // The engine is still reset, but after a successful quit release no further report is
            // sent.
            if (_quitting && _releasedOnQuit) return true;
            bool sent = true;
            if (_backend != null)
            {
                // Blocking sends are used only by the backstops; per-frame callers pass false.
                sent = blocking ? _backend.SendBlocking(d) : _backend.SendImmediate(d);
                // ForceResend is called whether or not the send succeeded, so a rejected report is
                // retried on a later frame.
                _backend.ForceResend();
                if (!sent && blocking)
                    Log.Warn("[DualSenseHaptics] " + _backend.Name
                             + ": reset on " + why + " rejected " + DsDevice.BlockingAttempts
                             + " times; triggers may stay stiff until the pad is replugged"
                             + " (or run tools/hidtest/ds_report.py --off).");
            }
            if (_cfg != null && _cfg.DebugLog.Value)
                Log.Info("[DualSenseHaptics] hard reset (" + why + ")"
                         + (sent ? "" : " - report rejected"));
            // Also true when there is no backend, since nothing was rejected.
            return sent;
        }
        catch (Exception e)
        {
            PatchSafety.Fail("Runner.HardReset", e);
            return false;
        }
    }

    // -- Lifecycle -----------------------------------------------------------

    void OnEnteredGame(float now)
    {
        // Starts the 8-second clock that Step checks before showing the hint.
        _inGameSince = now;
        // The binding is read on every game entry, because LC's settings can rebind it between
        // sessions.
        var side = BindingProbe.UseItemSide();
        Engine.Settings = _cfg.ToSettings(side);
        if (_cfg.DebugLog.Value)
            Log.Info("[DualSenseHaptics] in game; item trigger effects on "
                     + (side == TriggerSide.Right ? "R2" : "L2"));
        // The Steam Input hint is shown later from Step, once the HUD is up.
    }

    // Read BvC's boost/brake bindings when taking the wheel and decide the
    // trigger effect.
    void EvaluateCruiserTriggers()
    {
        // Set before the probes run, so a probe that throws does not re-run the evaluation every
        // frame until a wheel or config event clears the flag.
        _cruiserEvaluated = true;
        bool bvc = BindingProbe.BvcLoaded();
        // Pedal bindings are only probed when BetterVehicleControls is loaded; otherwise the
        // policy receives null.
        var pedals = bvc ? BindingProbe.BvcPedals() : null;
        var decision = CruiserTriggerPolicy.Decide(_cfg.CruiserTriggers.Value, bvc, pedals);
        Engine.CruiserDecision = decision;
        // Each distinct decision is logged once per session.
        if (Log.MarkOnce("cruiser." + decision))
            Log.Info("[DualSenseHaptics] Cruiser triggers " + decision);
    }

    // -- Backend selection ---------------------------------------------------

    void SelectBackend(bool deviceChanged, float now)
    {
        // A pad counts as stable once it has been current for at least the debounce time, which
        // keeps a briefly flickering Gamepad.current from switching backends.
        bool stable = now - _seenPadSince >= DeviceSelector.SwitchDebounceSeconds;
        var chosen = DeviceSelector.Select(_cfg, _backend, _seenPad, stable);
        // A reference comparison: the same backend object means no switch happened.
        if (!ReferenceEquals(chosen, _backend))
        {
            // The old backend is released before it is replaced; a release failure is only logged,
            // so the switch still happens.
            try { _backend?.Release(); } catch (Exception e) { Log.Warn("[DualSenseHaptics] releasing " + _backend?.Name + " failed: " + e.Message); }
            _backend = chosen;
            string d = "[DualSenseHaptics] " + (_backend?.Describe() ?? "backend=none (no gamepad)");
            if (_loggedBackends.Add(d)) Log.Info(d);
            else if (_cfg.DebugLog.Value) Log.Info(d + " (again)");
            _backend?.ForceResend();
            // A switch counts as a device change, so the inventory and the hint are evaluated
            // again below.
            deviceChanged = true;
        }
        else if (deviceChanged)
        {
            _backend?.ForceResend();
        }

        // Periodic scans that neither switched backends nor saw a device event stop here.
        if (!deviceChanged) return;

        var inv = DeviceSelector.Inventory();
        string line = SteamInputAdvisor.Describe(inv);
        // The inventory is logged only when its description changes.
        if (line != _lastInventory)
        {
            _lastInventory = line;
            Log.Info("[DualSenseHaptics] pads: " + line);
        }
        if (SteamInputAdvisor.ShouldShowHint(inv))
        {
            Log.WarnOnce("hint.log", "[DualSenseHaptics] " + SteamInputAdvisor.LogHint);
            // The hint is queued only if the config allows it; the warning in the log is written
            // regardless.
            if (_cfg.ShowSteamInputHint.Value) _hintPending = true;
        }
        else
        {
            _hintPending = false;
        }
    }

    // Shows the hint as a HUD tip, 8 seconds into the game, retrying every
    // 3 seconds until the tip panel actually holds it; once shown, it is
    // marked in the config and not shown again.
    void ShowHint(float now)
    {
        // The next try is scheduled first, so every early return below retries 3 seconds later.
        _nextHintTry = now + 3f;
        var hud = HUDManager.Instance;
        if (hud == null) return;   // not shown yet: retry, briefly

        hud.DisplayTip(SteamInputAdvisor.HintHeader, SteamInputAdvisor.HintBody, false, false, "LC_Tip1");
        var header = hud.tipsPanelHeader;
        var body = hud.tipsPanelBody;
        // DisplayTip gives no result here, so the panel text is compared to confirm the tip
        // actually took.
        if (header == null || body == null || header.text != SteamInputAdvisor.HintHeader
            || body.text != SteamInputAdvisor.HintBody)
            return;   // DisplayTip no-op'd (tips not ready): retry, briefly

        _hintPending = false;
        // Persists the shown state, so the hint is not queued again.
        _cfg.MarkHintShown();
        Log.Info("[DualSenseHaptics] Steam Input hint shown (disable it in the config: [Hints] Show Steam Input hint)");
    }

    // -- Callbacks -----------------------------------------------------------

    // Callback bodies are guarded: an escaping exception propagates into the
    // Input System's device-change delivery.
    void OnDeviceChange(UnityEngine.InputSystem.InputDevice device, InputDeviceChange change)
    {
        try
        {
            // Only device arrival, removal and enable or disable changes trigger a rescan; every
            // other change kind is ignored.
            if (change != InputDeviceChange.Added && change != InputDeviceChange.Reconnected
                && change != InputDeviceChange.Removed && change != InputDeviceChange.Disconnected
                && change != InputDeviceChange.Enabled && change != InputDeviceChange.Disabled)
                return;
            if (_backend != null && ReferenceEquals(_backend.Device, device))
            {
                // The backend is dropped when its own device goes away, and the rescan this
                // handler requests selects from the remaining devices.
                if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
                    _backend = null;
            }
            // Gyro state is reset only when its own capture device is removed or disconnected.
            if (ReferenceEquals(GyroState.Device, device)
                && (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected))
            {
                GyroState.Capturing = false;
                GyroState.Live = false;
                GyroState.Device = null;
                GyroState.Pipeline.Reset();
            }
            _gyro?.OnDeviceChange();
            // The backend is reselected on the next Step instead of inside the Input System
            // callback.
            _rescan = true;
        }
        catch (Exception e) { PatchSafety.Fail("Runner.DeviceChange", e); }
    }

    /// <summary>
    /// This reset uses a non-blocking send, so a rejected report is resent on a later frame.
    /// </summary>
    void OnSceneChanged(Scene from, Scene to)
    {
        // Keep the trigger off while not in a game; settings re-apply on entry.
        HardReset("scene change to " + to.name);
    }

    void OnConfigChanged()
    {
        Log.DebugEnabled = _cfg.DebugLog.Value;
        // The settings are rebuilt with a fresh binding read, because the config may have changed
        // mid-game.
        Engine.Settings = _cfg.ToSettings(BindingProbe.UseItemSide());
        _cruiserEvaluated = false;   // re-read BvC bindings, in case the mod was (un)installed
        // Forces a backend selection on the next frame, since backend choice depends on the
        // config.
        _rescan = true;
        try { _gyro?.ApplyConfig(); }
        catch (Exception e) { PatchSafety.Fail(GyroKey, e); }
    }
}
