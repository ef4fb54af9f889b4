/*
 * Binds the gyro camera's settings into the config file under one section and keeps each
 * ConfigEntry so that other code can read the live value. ToShaperSettings copies the six
 * aim-shaping values into a GyroSettings at call time. The two button paths are read only by
 * OwnGyroButtons.Refresh, which trims them and treats an empty path as unbound.
 */
using BepInEx.Configuration;
using DualSenseHaptics.Core.Imu;

namespace DualSenseHaptics.Gyro;

/// <summary>
/// The gyro camera's config section; nothing here references a UI mod.
/// </summary>
internal sealed class GyroConfig
{
    /// <summary>
    /// Every Bind below uses this section; renaming it stores all keys under a new section, so
    /// values saved under the old name are no longer read.
    /// </summary>
    internal const string Section = "Gyro";
    /// <summary>
    /// This is an Input System control path of the form &lt;layout&gt;/control. OwnGyroButtons
    /// parses it when it builds the action, and a path the Input System rejects is logged and
    /// leaves the button unbound.
    /// </summary>
    internal const string DefaultButtonPath = "<DualSenseGamepadHID>/touchpadButton";

    /// <summary>
    /// Each Bind returns the stored value if the key exists and writes the default otherwise. The
    /// key strings are the stored names, so renaming one silently resets that setting.
    /// </summary>
    internal GyroConfig(ConfigFile file)
    {
        Mode = file.Bind(Section, "Mode", GyroMode.Off,
            "Gyro aim with a DualSense in HID mode (Steam Input off; Steam's own gyro needs Steam Input on). " +
            "Off | Always | HoldToEnable (hold the Gyro button) | HoldToDisable (ratchet: hold to reposition the " +
            "pad) | Toggle (press the Gyro button). Lives in this haptics mod because it reads the same raw " +
            "DualSense reports.");
        // BepInEx clamps values into the AcceptableValueRange, so a stored 25 is read as 10.
        Sensitivity = file.Bind(Section, "Sensitivity", 1.5f, new ConfigDescription(
            "1.0 = turning the controller 1 degree turns the camera 1 degree.",
            new AcceptableValueRange<float>(0.1f, 10f)));
        VerticalScale = file.Bind(Section, "Vertical scale", 1f, new ConfigDescription(
            "Extra factor for looking up and down.",
            new AcceptableValueRange<float>(0f, 3f)));
        InvertYaw = file.Bind(Section, "Invert yaw", false,
            "Flip left/right (the sign is UNVERIFIED on hardware; flip it if turning right turns left).");
        InvertPitch = file.Bind(Section, "Invert pitch", false,
            "Flip up/down (UNVERIFIED sign). The game's own 'Invert Y' is compensated, so gyro keeps the natural " +
            "direction either way.");
        // 0 is both the lower bound and the documented off value.
        TighteningThreshold = file.Bind(Section, "Tightening threshold", 0f, new ConfigDescription(
            "Controller rotation below this speed (deg/s) is scaled down to steady the aim. 0 = off.",
            new AcceptableValueRange<float>(0f, 10f)));
        AutoCalibrate = file.Bind(Section, "Auto calibrate", true,
            "Refine the drift correction whenever the controller lies still (the first calibration after " +
            "connecting always runs).");
        // The clamp is limited to 1 to 90 degrees, so this safety limit can never be switched off.
        MaxDegreesPerFrame = file.Bind(Section, "Max degrees per frame", 30f, new ConfigDescription(
            "Safety clamp on camera degrees per frame and axis.",
            new AcceptableValueRange<float>(1f, 90f)));
        LedIndicator = file.Bind(Section, "LED indicator", true,
            "Middle player LED (under the touchpad) on while gyro aim is active; off otherwise while gyro is " +
            "enabled.");
        ToggleRumbleTick = file.Bind(Section, "Toggle rumble tick", true,
            "Short tick when the Gyro button toggles gyro (Toggle mode) and when a calibration finishes.");
        PatchLookInput = file.Bind(Section, "PatchLookInput", true,
            "RESTART REQUIRED. Install the look hook (one transpiler on PlayerControllerB.PlayerLookInput, " +
            "shared contract with LethalControls). false = gyro can never move the camera and nothing in the " +
            "look code is patched.");
        // Refresh trims this value, so a whitespace-only entry counts as empty. An empty path
        // leaves the Gyro action null, and GyroHeld then stays false.
        ButtonPath = file.Bind(Section, "Button path without InputUtils", DefaultButtonPath,
            "Input System path of the Gyro button when InputUtils is NOT installed (with InputUtils, bind 'Gyro' " +
            "in its keybind menu). Empty = unbound.");
        // The default is empty, so Calibrate stays unbound and CalibratePressed stays false until
        // a path is set.
        CalibrateButtonPath = file.Bind(Section, "Calibrate button path without InputUtils", "",
            "Input System path of 'Calibrate gyro' when InputUtils is NOT installed (e.g. " +
            "<DualSenseGamepadHID>/micButton). Empty = unbound.");
    }

    /// <summary>
    /// The entries themselves are exposed rather than their values, so readers see changes made at
    /// run time through .Value.
    /// </summary>
    internal ConfigEntry<GyroMode> Mode { get; }
    internal ConfigEntry<float> Sensitivity { get; }
    internal ConfigEntry<float> VerticalScale { get; }
    internal ConfigEntry<bool> InvertYaw { get; }
    internal ConfigEntry<bool> InvertPitch { get; }
    internal ConfigEntry<float> TighteningThreshold { get; }
    internal ConfigEntry<bool> AutoCalibrate { get; }
    internal ConfigEntry<float> MaxDegreesPerFrame { get; }
    internal ConfigEntry<bool> LedIndicator { get; }
    internal ConfigEntry<bool> ToggleRumbleTick { get; }
    internal ConfigEntry<bool> PatchLookInput { get; }
    internal ConfigEntry<string> ButtonPath { get; }
    internal ConfigEntry<string> CalibrateButtonPath { get; }

    /// <summary>
    /// Only the six shaping values are copied. Mode, buttons, auto-calibration, LED and rumble
    /// settings are not included, and a later config change reaches the shaper only through another
    /// call.
    /// </summary>
    internal GyroSettings ToShaperSettings() => new()
    {
        Sensitivity = Sensitivity.Value,
        VerticalScale = VerticalScale.Value,
        InvertYaw = InvertYaw.Value,
        InvertPitch = InvertPitch.Value,
        TighteningThreshold = TighteningThreshold.Value,
        MaxDegreesPerFrame = MaxDegreesPerFrame.Value,
    };
}
