using DualSenseHaptics.Core.Imu;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// Cross-context state of the gyro (game thread; written by the IMU tap and the look
/// hook, read by the look hook and GyroController.Update): one pipeline for the
/// selected device and the gates of the look hook.
/// </summary>
internal static class GyroState
{
    /// <summary>
    /// One pipeline shared by all devices; SelectDevice resets it when the selection changes.
    /// </summary>
    internal static readonly GyroPipeline Pipeline = new GyroPipeline();

    /// <summary>The selected device. Null = no DualSense.</summary>
    internal static InputDevice Device;

    /// <summary>ImuTransport.None unless a selection ran (set by the controller).</summary>
    internal static ImuTransport Transport;

    /// <summary>The tap's identity gate; written by the controller only.</summary>
    internal static bool Capturing;

    /// <summary>active mode && pipeline usable && hook && focused && ingame && !menu.</summary>
    internal static bool Live;

    internal static bool LookHookInstalled;
    /// <summary>
    /// Only incremented, so readers work with differences between samples.
    /// </summary>
    internal static long LookCalls;

    /// <summary>Gyro shaping knobs for the current frame (set by the controller).</summary>
    internal static GyroSettings Shaper = new GyroSettings();
}
}
