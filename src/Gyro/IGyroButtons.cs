/*
 * Gyro button source with a hold state and a calibrate state, refreshed from a GyroConfig.
 */
namespace DualSenseHaptics.Gyro
{
    internal interface IGyroButtons
    {
        string Source { get; }

        bool GyroHeld { get; }

        bool CalibratePressed { get; }

        void Refresh(GyroConfig cfg);
    }
}
