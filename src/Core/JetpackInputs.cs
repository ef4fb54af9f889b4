namespace DualSenseHaptics.Core;

/// <summary>
/// One jetpack frame for the trigger feel, decided on in <see cref="TriggerProfiles.Jetpack"/>.
/// Plain data, no Unity types.
/// </summary>
public struct JetpackInputs
{
    public bool Held;         // the jetpack is held
    public bool Active;       // jetpack controls are engaged
    public bool Broken;       // the jetpack is breaking or broken
    public float Power01;     // thrust as 0..1 (see NormalizePower)
    public float RawPower;    // unclamped jetpack power
    public float Battery01;   // battery level, 0..1

    /// <summary>Jetpack power at full thrust.</summary>
    public const float PowerForFullThrust = 30f;

    /// <summary>Thrust as 0..1 (NaN reads as 0, so a garbage power frame just idles the feel).</summary>
    public static float NormalizePower(float jetpackPower)
    {
        // NaN would otherwise reach the division and the clamp.
        if (float.IsNaN(jetpackPower)) return 0f;
        // For example, power 15 gives 0.5; negative gives 0; above 30 gives 1.
        return Rgb.Clamp01(jetpackPower / PowerForFullThrust);
    }
}
