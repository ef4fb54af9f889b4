/*
 * Calibration step outcome, with None as the zero default value.
 */
namespace DualSenseHaptics.Core.Imu
{
    public enum CalibrationEvent
    {
        None = 0,

        NotStill = 1,

        Snapped = 2,

        Blended = 3,

        Skipped = 4,
    }
}
