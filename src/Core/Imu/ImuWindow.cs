/*
 * Accumulates per-axis sums and sums of squares over a block of IMU samples, along with their
 * count and total duration, so mean and standard deviation come out in constant memory. Indices
 * 0..2 are gyro and 3..5 are accelerometer. MaxStd and MeanMagnitude take the first index of a
 * three-axis group.
 */
using System;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// Running stats over a block of samples.
    /// </summary>
    public sealed class ImuWindow
    {
        // axes: 0..2 gyro, 3..5 accel
        readonly double[] _sum = new double[6];
        /// <summary>
        /// Sums are doubles so that squares of 16-bit counts, each up to about 1.07e9, accumulate
        /// without float precision loss.
        /// </summary>
        readonly double[] _sq = new double[6];

        public int Count { get; private set; }
        public float Seconds { get; private set; }

        public void Clear()
        {
            Array.Clear(_sum, 0, 6);
            Array.Clear(_sq, 0, 6);
            Count = 0;
            Seconds = 0;
        }

        /// <summary>Copies stats without allocating.</summary>
        public void CopyFrom(ImuWindow other)
        {
            Array.Copy(other._sum, _sum, 6);
            Array.Copy(other._sq, _sq, 6);
            Count = other.Count;
            Seconds = other.Seconds;
        }

        public void Add(in ImuSample s, float dt)
        {
            Acc(0, s.GyroX);
            Acc(1, s.GyroY);
            Acc(2, s.GyroZ);
            Acc(3, s.AccelX);
            Acc(4, s.AccelY);
            Acc(5, s.AccelZ);
            Count++;
            Seconds += dt;
        }

        /// <summary>Per-axis mean, raw counts.</summary>
        public float Mean(int axis)
        {
            return Count == 0 ? 0 : (float)(_sum[axis] / Count);
        }

        /// <summary>Per-axis population stddev, raw counts.</summary>
        public float Std(int axis)
        {
            if (Count == 0) return 0;
            var m = _sum[axis] / Count;
            // Variance is computed as the mean of squares minus the squared mean. Rounding can
            // push it slightly negative, so non-positive values report 0. For example, samples 2
            // and 4 give 10 - 9 = 1, so std is 1.
            var v = _sq[axis] / Count - m * m;
            return v > 0 ? (float)Math.Sqrt(v) : 0;
        }

        public float MaxStd(int firstAxis)
        {
            return Math.Max(Std(firstAxis), Math.Max(Std(firstAxis + 1), Std(firstAxis + 2)));
        }

        public float MeanMagnitude(int firstAxis)
        {
            float x = Mean(firstAxis), y = Mean(firstAxis + 1), z = Mean(firstAxis + 2);
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }

        void Acc(int axis, short v)
        {
            _sum[axis] += v;
            _sq[axis] += (double)v * v;
        }
    }
}
