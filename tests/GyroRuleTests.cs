/*
 * Unit tests for the motion-aim core. GyroPipeline is fed synthetic USB input reports with the
 * gyro, accelerometer and timestamp written at fixed offsets. BiasCalibrator, GyroIntegrator,
 * GyroModeMachine, LookHookPlan and GyroShaper are each driven directly with hand-built samples,
 * and every test constructs its own objects.
 */
using DualSenseHaptics.Core.Imu;
using Xunit;

namespace DualSenseHaptics.Tests;

/// <summary>The IMU pipeline, its calibrator and integrator, the mode machine and the look hook's anchor.</summary>
public sealed class GyroRuleTests
{
    /// <summary>
    /// Timestamp increment between successive synthetic reports.
    /// </summary>
    private const uint Tick60 = 50_000;

    /// <summary>
    /// Gyro X and Y go at offsets 16 and 18, accelerometer Y and Z at 24 and 26, and the 32-bit
    /// timestamp at 28. Every other byte stays zero, so gyro Z and accelerometer X read as zero.
    /// </summary>
    private static byte[] UsbReport(short gx, short gy, short ay, short az, uint ts)
    {
        var r = new byte[ImuReport.UsbSize];
        r[0] = ImuReport.UsbReportId;
        BitConverter.TryWriteBytes(r.AsSpan(16), gx);
        BitConverter.TryWriteBytes(r.AsSpan(18), gy);
        BitConverter.TryWriteBytes(r.AsSpan(24), ay);
        BitConverter.TryWriteBytes(r.AsSpan(26), az);
        BitConverter.TryWriteBytes(r.AsSpan(28), ts);
        return r;
    }

    /// <summary>
    /// Only the first gyro slot, the fifth slot (defaulting to 8192) and the timestamp are set, so
    /// each sample carries a steady reading on one accelerometer axis.
    /// </summary>
    private static ImuSample Sample(short gx, uint ts, short ay = 8192) => new ImuSample(gx, 0, 0, 0, ay, 0, ts, ImuTransport.Usb);

    [Fact]
    public void Pipeline_AStillSecondCalibratesAndProvesTheLayout()
    {
        var p = new GyroPipeline();
        // A buffer of MinimalSize1 bytes parses as Minimal and carries no motion, so the status
        // stays NoMotion.
        Assert.Equal(ImuParse.Minimal, p.OnReport(new byte[ImuReport.MinimalSize1] { 1, 0, 0, 0, 0, 0, 0, 0, 0, 0 }));
        Assert.Equal(ImuStatus.NoMotion, p.Status);
        // 62 identical reports with gyro X at 20 form a still window. It snaps the bias to exactly
        // 20, and the snapped event can be taken only once.
        for (uint i = 1; i <= 62; i++) p.OnReport(UsbReport(20, 0, 8192, 0, i * Tick60));
        Assert.Equal(ImuStatus.Ok, p.Status);
        Assert.Equal(CalibrationEvent.Snapped, p.TakeCalibrationEvent());
        Assert.Equal(CalibrationEvent.None, p.TakeCalibrationEvent());
        Assert.Equal(20f, p.Integrator.BiasX);

        // Discard clears what was pending, so the next take holds only the following step. That
        // step is 160 counts above the bias and integrates to 10/60.
        p.Integrator.Discard();
        p.OnReport(UsbReport(20 + 160, 0, 8192, 0, 63 * Tick60));
        Assert.Equal(10f / 60f, p.Integrator.Take().X, 4);
    }

    [Fact]
    public void Pipeline_GravityInTheGyroSlotsIsAMismatchAndStopsAim()
    {
        var p = new GyroPipeline();
        // A gravity-sized value in the gyro Y slot, with zero acceleration, marks the layout as
        // mismatched.
        for (uint i = 1; i <= 62; i++) p.OnReport(UsbReport(0, 8192, 0, 0, i * Tick60));
        Assert.Equal(ImuStatus.LayoutMismatch, p.Status);
        // After the mismatch, further reports add nothing to pending Y and the pipeline reports
        // itself unusable.
        p.OnReport(UsbReport(0, 8192, 0, 0, 63 * Tick60));
        Assert.Equal(0f, p.Integrator.PendingY);
        Assert.False(p.Usable);
        // A 63-byte buffer is not a known USB size and parses as Unknown.
        Assert.Equal(ImuParse.Unknown, p.OnReportBySize(new byte[63], ImuTransport.Usb));
    }

    [Fact]
    public void Calibrator_SnapsFirstThenBlendsOrHoldsAndHonoursRequests()
    {
        var c = new BiasCalibrator();
        // Feeds up to 70 identical samples at one 60th of a second each and stops at the first
        // event.
        CalibrationEvent Window(short gx)
        {
            var ev = CalibrationEvent.None;
            for (int i = 0; i < 70 && ev == CalibrationEvent.None; i++) ev = c.Add(Sample(gx, 0), 1f / 60f);
            return ev;
        }
        Assert.Equal(CalibrationEvent.Snapped, Window(10));
        // The first still window snaps the bias to 10. A second window at 18 blends it to 12, a
        // quarter of the 8-count gap.
        Assert.Equal(CalibrationEvent.Blended, Window(18));
        Assert.Equal(12f, c.BiasX, 3);
        // A window at 100 reports NotStill and leaves the bias alone.
        Assert.Equal(CalibrationEvent.NotStill, Window(100));
        c.Auto = false;
        // With Auto off, still windows are skipped. After Request, the next window snaps straight
        // to 30 instead of blending.
        Assert.Equal(CalibrationEvent.Skipped, Window(30));
        c.Request();
        Assert.Equal(CalibrationEvent.Snapped, Window(30));
        Assert.Equal(30f, c.BiasX);
        // A NaN step time produces no event.
        Assert.Equal(CalibrationEvent.None, c.Add(Sample(0, 0), float.NaN));
    }

    [Fact]
    public void Integrator_SkipsRepeatsClampsGapsAndResyncsAfterBackwardsRuns()
    {
        var i = new GyroIntegrator();
        // A repeated timestamp is rejected.
        Assert.True(i.Add(Sample(16, 1_000_000)));
        Assert.False(i.Add(Sample(16, 1_000_000)));
        // A jump of 3,000,000 counts as a gap, and LastDt becomes GapReplacement instead of the
        // raw step.
        Assert.True(i.Add(Sample(16, 1_000_000 + 3_000_000)));
        Assert.Equal(1, i.Gaps);
        Assert.Equal(GyroIntegrator.GapReplacement, i.LastDt);
        // Timestamps running backwards are rejected twice. The third backward sample is accepted
        // as a resync.
        Assert.True(i.Add(Sample(16, 100)) == false && i.Add(Sample(16, 200)) == false);
        Assert.True(i.Add(Sample(16, 300)));
        Assert.Equal(1, i.Resyncs);
        // After the resync, a step of 12,000 yields a dt of 0.004.
        Assert.True(i.Add(Sample(16, 300 + 12_000)));
        Assert.Equal(0.004f, i.LastDt, 5);
    }

    [Fact]
    public void Modes_MapTheButtonOntoActive()
    {
        // In Toggle mode, Update returns true only on a press edge. Holding the button does not
        // flip the state again; a release followed by a press turns it off.
        var m = new GyroModeMachine { Mode = GyroMode.Toggle };
        Assert.True(m.Update(true));
        Assert.False(m.Update(true));
        Assert.True(m.Active);
        m.Update(false);
        Assert.True(m.Update(true));
        Assert.False(m.Active);

        // In HoldToDisable mode, the last Update call (a press) leaves the machine inactive, and a
        // release makes it active.
        m.Mode = GyroMode.HoldToDisable;
        Assert.False(m.Active);
        m.Update(false);
        Assert.True(m.Active);
        // Off and Always ignore the button entirely.
        m.Mode = GyroMode.Off;
        Assert.False(m.Active);
        m.Mode = GyroMode.Always;
        Assert.True(m.Active);
    }

    [Fact]
    public void LookHook_InsertsOnlyAfterExactlyOneAnchor()
    {
        var hook = new[] { "hook" };
        var code = new List<string> { "a", "read", "b" };
        // The hook lines go directly after the single line that matches the anchor.
        Assert.True(LookHookPlan.Insert(code, s => s == "read", hook, out int n));
        Assert.Equal(new[] { "a", "read", "hook", "b" }, code);
        // With no match, Insert fails and reports a count of 0.
        Assert.False(LookHookPlan.Insert(new List<string> { "a" }, s => s == "read", hook, out n));
        Assert.Equal(0, n);
        var twice = new List<string> { "read", "read" };
        // With two matches, Insert fails, reports 2 and leaves the list at its original length.
        Assert.False(LookHookPlan.Insert(twice, s => s == "read", hook, out n));
        Assert.Equal((2, 2), (n, twice.Count));
    }

    [Fact]
    public void Shaper_TurnsGyroYIntoYawAndClampsEachFrame()
    {
        // Gyro Y of -10 at sensitivity 2 gives a yaw of 20, which is clamped to 5 on that axis
        // alone. Gyro X gives a pitch of 2, which the inversion turns into -2.
        var s = new GyroSettings { Sensitivity = 2f, MaxDegreesPerFrame = 5f, InvertPitch = true };
        var v = GyroShaper.Shape(new GyroDelta(1f, -10f, 0f, 0.016f), s);
        Assert.Equal(new LookVec(5f, -2f), v);
        s.TighteningThreshold = 10f;
        // With a tightening threshold of 10, a small motion comes out at 0.05, half of the 0.1
        // that sensitivity 2 alone gives.
        Assert.Equal(new LookVec(0.05f, 0f), GyroShaper.Shape(new GyroDelta(0f, -0.05f, 0f, 0.01f), s));
        // A NaN component yields a zero look vector.
        Assert.Equal(LookVec.Zero, GyroShaper.Shape(new GyroDelta(float.NaN, 0f, 0f, 0.01f), s));
    }
}
