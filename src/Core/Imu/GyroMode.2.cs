namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// How the gyro button gates aiming.
    /// </summary>
    public enum GyroMode
    {
        Off = 0,

        Always = 1,

        HoldToEnable = 2,

        HoldToDisable = 3,

        Toggle = 4,
    }
}
