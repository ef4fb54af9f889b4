using System;

namespace DualSenseHaptics.Core.Imu
{
    /// <summary>
    /// IMU samples out of a DualSense input report.
    /// Every offset is a report offset (report id is offset 0).
    /// </summary>
    public static class ImuReport
    {
        public const byte UsbReportId = 0x01;
        public const byte BtReportId = 0x31;

        public const int UsbSize = 64;
        public const int BtSize = 78;

        /// <summary>Report lengths that carry no IMU data.</summary>
        public const int MinimalSize1 = 10;
        public const int MinimalSize2 = 78;

        /// <summary>Gyro X offset: 16 over USB, 17 over Bluetooth. Accel follows
        /// gyro at +6, the 32-bit timestamp at +12.</summary>
        public const int UsbGyroOffset = 16;
        public const int BtGyroOffset = 17;
        public const int AccelFromGyro = 6;
        public const int TimestampFromGyro = 12;
        public const int MotionBytes = 16;

        public static ImuParse TryParse(ReadOnlySpan<byte> r, out ImuSample sample)
        {
            sample = default(ImuSample);
            if (r.Length < 1) return ImuParse.Unknown;

            switch (r[0])
            {
                case UsbReportId:
                    // A 78-byte report with the USB id is treated as minimal; that length only
                    // becomes Bluetooth IMU under id 0x31.
                    if (r.Length == MinimalSize1 || r.Length == MinimalSize2) return ImuParse.Minimal;
                    if (r.Length < UsbSize) return ImuParse.Unknown;
                    return Read(r, UsbGyroOffset, ImuTransport.Usb, out sample);
                case BtReportId:
                    if (r.Length < BtSize) return ImuParse.Unknown;
                    return Read(r, BtGyroOffset, ImuTransport.Bluetooth, out sample);
                default:
                    return ImuParse.Unknown;
            }
        }

        /// <summary>
        /// Parses by report size for the given transport. 10-byte reports carry
        /// no IMU in any mode, nor do 78-byte reports over USB.
        /// </summary>
        public static ImuParse TryParseBySize(ReadOnlySpan<byte> r, ImuTransport transport, out ImuSample sample)
        {
            sample = default(ImuSample);
            // 10-byte reports are minimal whatever the transport, so this check comes before the
            // transport switch.
            if (r.Length == MinimalSize1) return ImuParse.Minimal;

            switch (transport)
            {
                case ImuTransport.Usb:
                    if (r.Length == MinimalSize2) return ImuParse.Minimal;
                    // By-size parsing needs an exact 64 bytes over USB, while id parsing accepts
                    // longer reports.
                    if (r.Length != UsbSize) return ImuParse.Unknown;
                    return Read(r, UsbGyroOffset, ImuTransport.Usb, out sample);
                case ImuTransport.Bluetooth:
                    if (r.Length < BtSize) return ImuParse.Unknown;
                    return Read(r, BtGyroOffset, ImuTransport.Bluetooth, out sample);
                default:
                    return ImuParse.Unknown;
            }
        }

        static ImuParse Read(ReadOnlySpan<byte> r, int g, ImuTransport transport, out ImuSample sample)
        {
            // This guards the 16 motion bytes. Bluetooth reads up to offset 33 of a report of at
            // least 78 bytes.
            if (r.Length < g + MotionBytes)
            {
                sample = default(ImuSample);
                return ImuParse.Unknown;
            }

            var a = g + AccelFromGyro;
            var t = g + TimestampFromGyro;

            sample = new ImuSample(
                I16(r, g), I16(r, g + 2), I16(r, g + 4),
                I16(r, a), I16(r, a + 2), I16(r, a + 4),
                (uint)r[t] | ((uint)r[t + 1] << 8) | ((uint)r[t + 2] << 16) | ((uint)r[t + 3] << 24),
                transport);
            return ImuParse.Ok;
        }

        static short I16(ReadOnlySpan<byte> r, int i)
        {
            // Little-endian: the low byte comes first, and the cast to short restores the sign.
            return (short)(r[i] | (r[i + 1] << 8));
        }
    }
}
