using System;

namespace DualSenseHaptics.Core;

/// <summary>
/// One cruiser frame, captured on the main thread and decided on in
/// <see cref="CruiserTriggerProfile"/>. Plain data, no Unity types, so the
/// decisions test on net standard 2.1.
/// </summary>
public struct CruiserInputs
{
    public bool InControl;      // the local player controls the cruiser
    public bool Passenger;      // the local player rides along without control
    public bool Ignition;
    public bool Destroyed;
    public bool GasPressed;
    public bool BrakePressed;
    public CruiserGear Gear;
    /// <summary>Engine RPM over the vehicle's full-throttle RPM, 0..1 (see <see cref="NormalizeRpm"/>).</summary>
    public float Rpm01;
    /// <summary>Absolute engine RPM.</summary>
    public float EngineRpm;
    /// <summary>Vehicle speed in m/s.</summary>
    public float Speed;
    /// <summary>hp / base hp, 0..1 (see <see cref="HealthFraction"/>).</summary>
    public float Health01;

    /// <summary>Full-throttle RPM used when the vehicle's own value is unusable.</summary>
    public const float DefaultFullRpm = 525f;

    /// <summary>Light full-RPM from the vehicle's intensity percentage, with <see cref="DefaultFullRpm"/> fallback
    /// for a zero, negative or unreadable value (lights and triggers normalize the same way,
    /// so they agree on what "full throttle" means per vehicle).</summary>
    public static float FullRpm(float engineIntensityPercentage)
    {
        // "!(x > 0)" rejects NaN as well as zero and negatives; infinity is rejected separately.
        if (!(engineIntensityPercentage > 0f) || float.IsInfinity(engineIntensityPercentage)) return DefaultFullRpm;
        // For example, 350 gives 525.
        return 1.5f * engineIntensityPercentage;
    }

    /// <summary>0..1: RPM over its vehicle's full-throttle value (<see cref="FullRpm"/>),
    /// clamped, and 0 when the inputs are unusable.</summary>
    public static float NormalizeRpm(float engineRpm, float fullRpm)
    {
        // NaN rpm, or a fullRpm that is NaN, zero or negative, yields 0.
        if (float.IsNaN(engineRpm) || !(fullRpm > 0f)) return 0f;
        // Abs lets negative rpm count. For example, 262.5 / 525 = 0.5; infinite rpm clamps to 1.
        return Rgb.Clamp01(Math.Abs(engineRpm) / fullRpm);
    }

    /// <summary>hp/baseHp clamped to 0..1; pristine when the per-vehicle base value is
    /// unknown (0), so a missing base can't blank the lights.</summary>
    public static float HealthFraction(int hp, int baseHp)
    {
        // A zero or negative base reads as full health.
        if (baseHp <= 0) return 1f;
        // For example, 30 / 120 = 0.25; hp above base clamps to 1.
        return Rgb.Clamp01((float)hp / baseHp);
    }
}
