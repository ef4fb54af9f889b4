using System;
using System.Linq;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// Checks the axis layout against gravity: a still window should show about
    /// 1 g on the accelerometer and next to nothing on the gyro.
    /// </summary>
    public static class LayoutSelfCheck
    {
        public const float GravityTolerance = 1500f;

        public static LayoutVerdict Check(ImuWindow w)
        {
            if (w == null) throw new ArgumentNullException("w");
            // Fewer than 10 samples are too few to judge a layout.
            if (w.Count < 10) return LayoutVerdict.Unknown;

            var gyro = w.MeanMagnitude(0);
            var accel = w.MeanMagnitude(3);

            // About 1 g showing on the gyro slots while the accel slots are quiet means the two
            // sensor blocks are swapped. 8192 counts is taken as 1 g.
            if (Math.Abs(gyro - BiasCalibrator.OneG) <= GravityTolerance && accel < GravityTolerance) return LayoutVerdict.Mismatch;
            // The expected layout: gravity on accel and the gyro near still. Anything else stays
            // Unknown, not Ok.
            if (Math.Abs(accel - BiasCalibrator.OneG) <= GravityTolerance && gyro < GravityTolerance) return LayoutVerdict.Ok;
            return LayoutVerdict.Unknown;
        }
    }
}
