/*
 * Exposes the gyro hold/toggle and calibrate binds as InputUtils actions and wraps them as
 * IGyroButtons for GyroController. The bridge creates the action set, and the wrapper reads its
 * pressed state each frame.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// The gyro binds as InputUtils actions ("Gyro" / "Calibrate gyro" rows in the built-in
/// rebind menu) when LC_InputUtils is installed.
/// </summary>
internal sealed class GyroInputActions : LcInputActions
{
    [InputAction("", Name = "Gyro (hold / toggle)", GamepadPath = GyroConfig.DefaultButtonPath)]
    public InputAction Gyro { get; set; }

    /// <summary>
    /// With an empty gamepad path, calibrate has no default binding.
    /// </summary>
    [InputAction("", Name = "Calibrate gyro", GamepadPath = "")]
    public InputAction Calibrate { get; set; }
}

internal static class GyroInputUtilsBridge
{
    internal static IGyroButtons Create()
    {
        return new InputUtilsGyroButtons(new GyroInputActions());
    }
}

internal sealed class InputUtilsGyroButtons : IGyroButtons
{
    private readonly GyroInputActions _actions;

    internal InputUtilsGyroButtons(GyroInputActions actions)
    {
        this._actions = actions;
    }

    public string Source
    {
        get { return "InputUtils (rebind 'Gyro' / 'Calibrate gyro' in its keybind menu)"; }
    }

    public bool GyroHeld
    {
        // IsPressed is level-triggered, so it reports true for as long as the button is held.
        get { return this._actions.Gyro != null && this._actions.Gyro.IsPressed(); }
    }

    public bool CalibratePressed
    {
        // WasPressedThisFrame is edge-triggered, so one press starts one calibration.
        get { return this._actions.Calibrate != null && this._actions.Calibrate.WasPressedThisFrame(); }
    }

    /// <summary>
    /// Nothing to refresh: the bindings live in the InputUtils actions, not in GyroConfig.
    /// </summary>
    public void Refresh(GyroConfig cfg)
    {
    }
}
}
