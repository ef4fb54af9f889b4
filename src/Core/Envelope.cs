namespace DualSenseHaptics.Core;

/// <summary>
/// A trapezoid intensity envelope: delay, then a linear attack, a sustain at full level and a
/// linear decay. <see cref="Low"/> and <see cref="High"/> are the two motor intensities it scales.
/// </summary>
public readonly struct Envelope
{
    public Envelope(float low, float high, float attack, float sustain, float decay, float delay = 0f)
    {
        Low = Rgb.Clamp01(low);
        High = Rgb.Clamp01(high);
        Attack = NonNeg(attack);
        Sustain = NonNeg(sustain);
        Decay = NonNeg(decay);
        Delay = NonNeg(delay);
    }

    public float Low { get; }

    public float High { get; }

    public float Attack { get; }

    public float Sustain { get; }

    public float Decay { get; }

    /// <summary>
    /// Silent time before the attack. Offsets a whole envelope without changing its peak — the
    /// heartbeat's echo beat rides this.
    /// </summary>
    public float Delay { get; }

    /// <summary>Total length: delay + attack + sustain + decay.</summary>
    public float Duration => Delay + Attack + Sustain + Decay;

    /// <summary>
    /// <c>true</c> when both motor intensities are zero, so the envelope outputs nothing.
    /// </summary>
    public bool IsSilent => Low <= 0f && High <= 0f;

    /// <summary>
    /// Level in [0,1] at <paramref name="t"/> seconds since the event started. Zero through the
    /// delay and after the decay.
    /// </summary>
    public float LevelAt(float t)
    {
        if (t < Delay)
        {
            return 0f;
        }

        t -= Delay;
        if (t < Attack)
        {
            // Zero attack jumps straight to full level.
            return Attack <= 0f ? 1f : t / Attack;
        }

        t -= Attack;
        // Inclusive, so a zero sustain still returns 1 at the attack's end.
        if (t <= Sustain)
        {
            return 1f;
        }

        t -= Sustain;
        // Zero decay falls to 0 immediately after the sustain.
        return t < Decay ? 1f - (t / Decay) : 0f;
    }

    /// <summary>A copy with both endpoints multiplied by <paramref name="k"/> (clamped to [0,1]).</summary>
    public Envelope Scaled(float k) => new Envelope(Low * k, High * k, Attack, Sustain, Decay, Delay);

    /// <summary>A copy that starts <paramref name="delay"/> seconds later, everything else unchanged.</summary>
    public Envelope WithDelay(float delay) => new Envelope(Low, High, Attack, Sustain, Decay, delay);

    public override string ToString() =>
        $"env(lo={Low:0.##} hi={High:0.##} a={Attack}s s={Sustain}s d={Decay}s" + (Delay > 0f ? $" delay={Delay}s" : "") + ")";

    /// <summary>
    /// Negative, NaN and infinite times all become 0, keeping Duration finite.
    /// </summary>
    private static float NonNeg(float v) => (!(v > 0f) || float.IsInfinity(v)) ? 0f : v;
}
