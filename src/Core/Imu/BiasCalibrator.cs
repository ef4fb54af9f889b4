using System;

namespace DualSenseHaptics.Core.Imu;

/// <summary>
/// Gyro bias capture. An unremoved bias reads as constant drift while aiming. Samples are
/// collected into windows of <see cref="WindowSeconds"/>; each still window either snaps the
/// bias to its mean (the first one, or when <see cref="Request"/> was called) or, with
/// <see cref="Auto"/> on, blends the bias toward its mean.
/// A window is a valid still sample only if its gyro std dev (counts) stays under
/// <see cref="MaxStdCounts"/>, its gyro mean stays under <see cref="MaxMeanCounts"/>, and its
/// accel magnitude stays within <see cref="AccelTolerance"/> of 8192 counts.
/// </summary>
public sealed class BiasCalibrator
{
    public const float WindowSeconds = 1f;
    public const float MaxStdCounts = 4f;
    public const float MaxMeanCounts = 40f;
    /// <summary>
    /// Accelerometer magnitude in counts at rest.
    /// </summary>
    public const float OneG = 8192f;
    /// <summary>
    /// Still windows need an accel magnitude of 7692..8692.
    /// </summary>
    public const float AccelTolerance = 500f;
    /// <summary>
    /// Each blend moves the bias a quarter of the way. For example, bias 10 with mean 18 becomes
    /// 12.
    /// </summary>
    public const float Blend = 0.25f;

    private readonly ImuWindow _window = new();

    public bool HasBias { get; private set; }
    public float BiasX { get; private set; }
    public float BiasY { get; private set; }
    public float BiasZ { get; private set; }
    /// <summary>
    /// Blend mode (default on): still windows after the first blend into the bias. With it
    /// off, the bias holds after the first snap.
    /// </summary>
    public bool Auto { get; set; } = true;
    /// <summary>A snap request is pending (diagnostics Calibrate now): the next valid window snaps.</summary>
    public bool Requested { get; private set; }
    /// <summary>The window most recently evaluated (diagnostics).</summary>
    public ImuWindow LastWindow { get; } = new();
    /// <summary>Windows that passed stillness (diagnostics only).</summary>
    public int StillWindows { get; private set; }

    /// <summary>
    /// Dropping the partial window means the snap uses only samples taken after the request.
    /// </summary>
    public void Request() { Requested = true; _window.Clear(); }
    public void CancelRequest() => Requested = false;

    public void Reset()
    {
        HasBias = false;
        BiasX = BiasY = BiasZ = 0f;
        // Reset keeps Auto and StillWindows.
        Requested = false;
        _window.Clear();
    }

    /// <summary>Feed one sample. Returns the verdict when a 1 s window completes, else None.</summary>
    public CalibrationEvent Add(in ImuSample s, float dt)
    {
        // Rejects zero, negative, NaN and infinite dt.
        if (!(dt > 0f) || float.IsInfinity(dt)) return CalibrationEvent.None;
        _window.Add(s, dt);
        // A window completes once the summed dt reaches 1 s, so a window may run slightly over.
        if (_window.Seconds < WindowSeconds) return CalibrationEvent.None;

        // The window is copied before Clear so diagnostics keep the finished window.
        LastWindow.CopyFrom(_window);
        _window.Clear();
        return Evaluate(LastWindow);
    }

    public static bool IsStill(ImuWindow w)
    {
        // Fewer than 10 samples never count as still.
        if (w.Count < 10) return false;
        if (w.MaxStd(0) >= MaxStdCounts) return false;
        for (int axis = 0; axis < 3; axis++)
            if (Math.Abs(w.Mean(axis)) >= MaxMeanCounts) return false;
        // Axis 3 holds the accelerometer.
        return Math.Abs(w.MeanMagnitude(3) - OneG) <= AccelTolerance;
    }

    private CalibrationEvent Evaluate(ImuWindow w)
    {
        if (!IsStill(w)) return CalibrationEvent.NotStill;
        StillWindows++;
        // No bias yet, or the user asked: snap to the window mean and clear Requested.
        if (!HasBias || Requested)
        {
            BiasX = w.Mean(0);
            BiasY = w.Mean(1);
            BiasZ = w.Mean(2);
            HasBias = true;
            Requested = false;
            return CalibrationEvent.Snapped;
        }
        // Auto off: hold the current bias.
        if (!Auto) return CalibrationEvent.Skipped;
        BiasX += (w.Mean(0) - BiasX) * Blend;
        BiasY += (w.Mean(1) - BiasY) * Blend;
        BiasZ += (w.Mean(2) - BiasZ) * Blend;
        return CalibrationEvent.Blended;
    }
}
