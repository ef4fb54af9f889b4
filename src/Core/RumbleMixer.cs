using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DualSenseHaptics.Core.Imu;

namespace DualSenseHaptics.Core;

/// <summary>
/// Combines the game's continuous rumble channels with queued one-shot envelopes into the two
/// 0..255 motor values for the next output report. Overlapping envelopes add up rather than
/// cancel each other.
/// </summary>
public sealed class RumbleMixer
{
    /// <summary>
    /// Play evicts a voice rather than letting the list grow past this cap.
    /// </summary>
    public const int MaxActive = 32;
    /// <summary>
    /// A long frame ages every envelope by at most 0.25 s per tick, so one hitch cannot skip whole
    /// envelopes.
    /// </summary>
    public const float MaxDt = 0.25f;

    // One slot per RumbleChannel value.
    public static readonly int ChannelCount = Enum.GetValues(typeof(RumbleChannel)).Length;

    private readonly List<Voice> _voices = new(MaxActive);
    private readonly float[] _contLow = new float[ChannelCount];
    private readonly float[] _contHigh = new float[ChannelCount];
    private float _intensity = 1f;

    /// <summary>0..1 master level (UI/diagnostics).</summary>
    public float Intensity { get => _intensity; set => _intensity = Rgb.Clamp01(value); }
    public bool Paused { get; set; }
    public int ActiveCount => _voices.Count;

    /// <summary>The two values the last Tick() produced, for the diagnostics window.</summary>
    public float LastLow { get; private set; }
    public float LastHigh { get; private set; }

    public void Play(Envelope e)
    {
        // Silent or zero-length envelopes never take a slot or evict anything.
        if (e.IsSilent || e.Duration <= 0f) return;
        if (_voices.Count >= MaxActive)
        {
            // Drop the voice with the least time left: losing a short tail is cheaper than
            // losing a long fade.
            int worst = 0;
            float worstLeft = float.MaxValue;
            for (int i = 0; i < _voices.Count; i++)
            {
                Voice v = _voices[i];
                float left = v.Env.Duration - v.Age;
                if (left < worstLeft) { worstLeft = left; worst = i; }
            }
            _voices.RemoveAt(worst);
        }
        _voices.Add(new Voice { Env = e });
    }

    public void SetContinuous(RumbleChannel channel, float low, float high)
    {
        _contLow[(int)channel] = Rgb.Clamp01(low);
        _contHigh[(int)channel] = Rgb.Clamp01(high);
    }

    public void ClearContinuous(RumbleChannel channel) => SetContinuous(channel, 0f, 0f);

    public (float Low, float High) Continuous(RumbleChannel channel)
        => (_contLow[(int)channel], _contHigh[(int)channel]);

    public void Reset()
    {
        _voices.Clear();
        Array.Clear(_contLow, 0, _contLow.Length);
        Array.Clear(_contHigh, 0, _contHigh.Length);
        LastLow = 0f;
        LastHigh = 0f;
    }

    /// <summary>Advance time by <paramref name="dt"/> seconds and return the packed bytes.</summary>
    public (byte Low, byte High) Tick(float dt)
    {
        // NaN fails "<= 0", so it needs its own check. Zero or bad dt still mixes the voices at
        // their current age.
        if (dt <= 0f || float.IsNaN(dt)) dt = 0f;
        if (dt > MaxDt) dt = MaxDt;

        float low = 0f, high = 0f;
        // The loop runs backwards so RemoveAt does not skip the next voice.
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            Voice v = _voices[i];
            v.Age += dt;
            float level;
            // A voice that ends before any tick saw a nonzero level gets one frame at full level,
            // provided its delay has passed. For example, a 0.01 s envelope inside a 0.016 s tick
            // is still felt once.
            if (v.Age >= v.Env.Duration) { level = !v.Emitted && v.Env.Delay <= v.Age ? 1f : 0f; _voices.RemoveAt(i); }
            else
            {
                level = v.Env.LevelAt(v.Age);
                if (level > 0f) v.Emitted = true;
                // Voice is a struct, so without this write-back Age and Emitted would be lost.
                _voices[i] = v;
            }
            low += v.Env.Low * level;
            high += v.Env.High * level;
        }
        for (int i = 0; i < _contLow.Length; i++)
        {
            low += _contLow[i];
            high += _contHigh[i];
        }

        // The sum is clamped before the intensity is applied, so overlap saturates first. For
        // example, 0.7 + 0.6 becomes 1.0, then times 0.5 gives 0.5.
        low = Rgb.Clamp01(low) * _intensity;
        high = Rgb.Clamp01(high) * _intensity;
        // Voices keep ageing while paused, so envelopes expire during the pause instead of
        // resuming after it.
        if (Paused) { low = 0f; high = 0f; }

        LastLow = low;
        LastHigh = high;
        return (ToByte(low), ToByte(high));
    }

    /// <summary>0..1 to the wire byte. 0.5 rounds to 128, 1.0 to 255.</summary>
    public static byte ToByte(float v)
        => (byte)Math.Round(Rgb.Clamp01(v) * 255f, MidpointRounding.AwayFromZero);

    private struct Voice
    {
        public Envelope Env;
        public float Age;
        public bool Emitted;
    }
}
