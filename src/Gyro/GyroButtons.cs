using DualSenseHaptics.Core;
using DualSenseHaptics.Core.Imu;
using Lc.Common;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Gyro;

/// <summary>
/// Resolves the two gyro buttons: InputUtils (any device, its own binding menu) when it is installed, the plugin's
/// own bindable actions otherwise. InputUtils is only TOUCHED when it is installed, so the plugin stays
/// load-order independent.
/// </summary>
internal static class GyroButtonsFactory
{
    internal const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";

    internal static IGyroButtons Create(GyroConfig cfg)
    {
        // InputUtils types are touched only after its plugin GUID is found, so the plugin still
        // loads without it.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(InputUtilsGuid))
        {
            // If bridge creation throws, the guard returns null instead of the exception.
            var utils = ReflectionGuard.Run(
                "Gyro.InputUtils", GyroInputUtilsBridge.Create, (IGyroButtons?)null);
            if (utils != null) return utils;
            // fell through: the compat layer failed; own actions take over
        }

        return new OwnGyroButtons(cfg);
    }
}

/// <summary>
/// The standalone pair of actions, bound from the cfg paths. The paths are Input System control paths, so any
/// InputDevice works; the default is the DualSense touchpad.
/// </summary>
internal sealed class OwnGyroButtons : IGyroButtons
{
    private InputAction? _gyro;
    private InputAction? _calibrate;
    private string? _gyroPath;
    private string? _calibratePath;

    internal OwnGyroButtons(GyroConfig cfg) => Refresh(cfg);

    public string Source =>
        $"built-in actions (Gyro={Show(_gyroPath)}, Calibrate={Show(_calibratePath)})";

    public bool GyroHeld => _gyro != null && _gyro.IsPressed();

    public bool CalibratePressed => _calibrate != null && _calibrate.WasPressedThisFrame();

    public void Refresh(GyroConfig cfg)
    {
        // A null path is treated the same as an empty one, and surrounding whitespace is trimmed
        // away.
        var gyro = (cfg.ButtonPath.Value ?? "").Trim();
        var calibrate = (cfg.CalibrateButtonPath.Value ?? "").Trim();

        // An action is rebuilt only when its path changed, so calling Refresh again with the same
        // config keeps the existing actions.
        if (gyro != _gyroPath) _gyro = Rebuild(_gyro, "DualSenseHaptics.Gyro", _gyroPath = gyro);
        if (calibrate != _calibratePath)
            _calibrate = Rebuild(_calibrate, "DualSenseHaptics.CalibrateGyro", _calibratePath = calibrate);
    }

    private static InputAction? Rebuild(InputAction? old, string name, string path)
    {
        // The old action is disabled and disposed before it is replaced, so a stale binding never
        // stays active.
        if (old != null) { old.Disable(); old.Dispose(); }
        // An empty path leaves the button unbound, and both GyroHeld and CalibratePressed then
        // report false.
        if (path.Length == 0) return null;

        try
        {
            var action = new InputAction(name, InputActionType.Button, binding: path);
            action.Enable();
            return action;
        }
        catch (System.Exception e)
        {
            // A rejected path is logged as a warning, and that button stays unbound until the path
            // changes.
            Log.Warn($"[DualSenseHaptics] gyro: binding path '{path}' rejected: {e.Message}");
            return null;
        }
    }

    private static string Show(string? p) => string.IsNullOrEmpty(p) ? "unbound" : p!;
}
