namespace DualSenseHaptics.Core.Imu;

/// <summary>A drained delta: sensor-frame degrees since the last drain, bias-subtracted, and
/// the sensor time they cover so the caller can scale to real time.</summary>
public readonly struct GyroDelta
{
    public GyroDelta(float x, float y, float z, float seconds)
    { X = x; Y = y; Z = z; Seconds = seconds; }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float Seconds { get; }
}

/// <summary>
/// Gyro integration, sensor-frame (the mapping to look deltas lives in the driver).
/// dt is the wrap-around delta of the sensor's own timestamps; the bias is subtracted from
/// each sample; a gap over <see cref="MaxGap"/> is replaced by <see cref="GapReplacement"/>
/// and counted; repeated timestamps are skipped and counted. A backwards jump (more than half
/// the wrap range) is skipped as a blip, and after <see cref="BackwardsBeforeResync"/> in a
/// row taken as a device reset: the timebase resyncs and the reset is counted.
/// </summary>
public sealed class GyroIntegrator
{
    /// <summary>
    /// For example, 160 counts for 0.5 s gives 160 / 16 × 0.5 = 5 degrees.
    /// </summary>
    public const float CountsPerDegPerSecond = 16f;
    /// <summary>
    /// A uint timestamp wraps about every 1431.7 s at this rate.
    /// </summary>
    public const float TicksPerSecond = 3_000_000f;
    /// <summary>
    /// A stall longer than 50 ms integrates only 4 ms, so it cannot produce a large spurious turn.
    /// </summary>
    public const float MaxGap = 0.05f;
    public const float GapReplacement = 0.004f;
    public const int BackwardsBeforeResync = 3;

    private bool _has;
    private uint _lastTs;
    private int _backwardsRun;

    public float BiasX { get; set; }
    public float BiasY { get; set; }
    public float BiasZ { get; set; }

    /// <summary>Sensor-frame degrees accumulated since the last <see cref="Take"/>.</summary>
    public float PendingX { get; private set; }
    public float PendingY { get; private set; }
    public float PendingZ { get; private set; }
    public float PendingTime { get; private set; }

    /// <summary>Time covered by the most recent sample, for diagnostics.</summary>
    public float LastDt { get; private set; }
    public long Accepted { get; private set; }
    public long Duplicates { get; private set; }
    public long Gaps { get; private set; }
    public long Resyncs { get; private set; }
    public double SensorSeconds { get; private set; }

    /// <summary>Clear timing state and pending delta (new read loop).</summary>
    public void Reset()
    {
        _has = false;
        _backwardsRun = 0;
        // Bias and the counters survive Reset.
        Discard();
    }

    /// <summary>
    /// Timing state is kept, so the next delta is still measured from the last sample.
    /// </summary>
    public void Discard()
    {
        PendingX = PendingY = PendingZ = PendingTime = 0f;
    }

    /// <summary>Integrate one sample. Returns false if it was skipped as a repeat or backwards blip.</summary>
    public bool Add(in ImuSample s)
    {
        float dt;
        if (!_has)
        {
            _has = true;
            // With no previous timestamp, the first sample gets a nominal dt.
            dt = GapReplacement;
        }
        else
        {
            // Unsigned subtraction handles counter rollover. For example, 0xFFFFFF00 to 0x100 is
            // 512 ticks.
            uint delta = s.Timestamp - _lastTs;
            if (delta == 0) { Duplicates++; return false; }
            // A delta of more than half the range is read as a backwards jump.
            if (delta > uint.MaxValue / 2)
            {
                // Backwards jump: skip the first ones as blips; after BackwardsBeforeResync in a
                // row, take it as a device reset and resync.
                if (++_backwardsRun < BackwardsBeforeResync) { Duplicates++; return false; }
                Resyncs++;
                dt = GapReplacement;
            }
            else
            {
                // For example, 12000 ticks is 4 ms.
                dt = delta / TicksPerSecond;
                if (dt > MaxGap)
                {
                    Gaps++;
                    dt = GapReplacement;
                }
            }
        }
        // Any accepted sample ends a backwards run.
        _backwardsRun = 0;
        _lastTs = s.Timestamp;

        // The bias is in raw counts, the same units as GyroX.
        float scale = dt / CountsPerDegPerSecond;
        PendingX += (s.GyroX - BiasX) * scale;
        PendingY += (s.GyroY - BiasY) * scale;
        PendingZ += (s.GyroZ - BiasZ) * scale;
        PendingTime += dt;
        LastDt = dt;
        SensorSeconds += dt;
        Accepted++;
        return true;
    }

    /// <summary>Remove and return everything accumulated since the previous call.</summary>
    public GyroDelta Take()
    {
        // Clearing right after the snapshot keeps any delta from being returned twice.
        var d = new GyroDelta(PendingX, PendingY, PendingZ, PendingTime);
        Discard();
        return d;
    }
}
