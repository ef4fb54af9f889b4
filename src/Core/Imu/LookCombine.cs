using System;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// Stick and gyro feed one look delta. <see cref="StickCombine"/> swaps the
    /// vanilla look for the shaped one; <see cref="GyroAdd"/> adds gyro degrees
    /// in look units.
    /// </summary>
    public static class LookCombine
    {
        /// <summary>Degrees per look unit per sensitivity step.</summary>
        public const float VanillaLookScale = 0.008f;

        /// <summary>
        /// stick + (shaped - vanilla).
        /// </summary>
        public static LookVec StickCombine(LookVec v, LookVec shaped, LookVec vanilla)
        {
            // Only the difference is added, so other contributions already in v are kept.
            return v + (shaped - vanilla);
        }

        /// <summary>Adds gyro degrees, converted to look units; sensitivity below 1 counts as 1.</summary>
        public static LookVec GyroAdd(LookVec v, LookVec degrees, int lookSensitivity)
        {
            // Sensitivity is floored at 1 so a 0 setting cannot divide by zero. At sensitivity 5
            // the scale is 0.04, so 1 degree becomes 25 look units.
            return v + degrees / (VanillaLookScale * Math.Max(1, lookSensitivity));
        }

        public static LookVec ToDegrees(LookVec v, int lookSensitivity)
        {
            // This has no floor, unlike GyroAdd, so sensitivity 0 gives zero degrees.
            return v * (VanillaLookScale * lookSensitivity);
        }
    }
}
