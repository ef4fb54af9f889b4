/*
 * Holds one motion sample as parsed from a controller report: raw signed gyro and accelerometer
 * counts for each axis, the sensor's 32-bit clock and the transport it arrived on.
 */
namespace DualSenseHaptics.Core.Imu
{
    public readonly struct ImuSample
    {
        /// <summary>
        /// Values are stored exactly as given, with no unit conversion or range checks.
        /// </summary>
        public ImuSample(short gx, short gy, short gz, short ax, short ay, short az, uint timestamp, ImuTransport transport)
        {
            GyroX = gx; GyroY = gy; GyroZ = gz;
            AccelX = ax; AccelY = ay; AccelZ = az;
            Timestamp = timestamp;
            Transport = transport;
        }

        public short GyroX { get; }
        public short GyroY { get; }
        public short GyroZ { get; }
        public short AccelX { get; }
        public short AccelY { get; }
        public short AccelZ { get; }

        /// <summary>Raw sensor clock.</summary>
        public uint Timestamp { get; }

        public ImuTransport Transport { get; }

        public override string ToString()
        {
            return "g=(" + GyroX + "," + GyroY + "," + GyroZ + ") a=(" + AccelX + "," + AccelY + "," + AccelZ + ")" +
                   " ts=" + Timestamp + " " + Transport;
        }
    }
}
