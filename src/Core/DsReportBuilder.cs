/*
 * Lays out controller output reports as raw bytes for two transports. A caller fills a DsState and
 * calls Build, BuildUsb or BuildBt. Each of these validates the size with CheckSize, zeroes the
 * buffer, writes the report id and any transport header, then calls WriteCommon. WriteCommon puts
 * motors, trigger blocks, lights and three flag bytes into the 47-byte common area, at an offset
 * that depends on the transport. Bluetooth reports then get a CRC at bytes 74..77, which
 * BtCrcValid recomputes to check a report; the class is static and holds no state beyond
 * constants.
 */
using System;

namespace DualSenseHaptics.Core
{
    /// <summary>Builds DualSense output reports.</summary>
    public static class DsReportBuilder
    {
        // USB / BT report ids.
        public const byte UsbReportId = 0x02;
        public const byte BtReportId = 0x31;
        public const byte BtTag = 0x10;
        public const byte BtCrcSeed = 0xA2;

        // Common report field offsets (relative to the start of the common field area).
        public const int CommonSize = 47;
        public const int UsbCommonOffset = 1;       // common area starts right after report id
        public const int BtCommonOffset = 3;        // BT layout: report id, seq, tag prefix
        public const int BtCompactCommonOffset = 2; // BT layout: report id + compact tag
        public const byte BtCompactTag = 0x02;

        /// <summary>
        /// With the common area starting at offset 1, 1 + 47 = 48 is the smallest USB report that
        /// can hold it; CheckSize enforces this minimum in BuildUsb.
        /// </summary>
        public const int UsbMinSize = 48;
        public const int UsbKernelSize = 63;
        /// <summary>
        /// Bluetooth minimum: the CRC at 74 plus its 4 bytes ends at 78, and both BT layouts end
        /// their common area (at byte 49 or 48) before the CRC.
        /// </summary>
        public const int BtSize = 78;
        public const int BtCrcOffset = 74;
        /// <summary>
        /// Upper bound that CheckSize applies to outSize for either transport.
        /// </summary>
        public const int MaxReportSize = 1024;

        /// <summary>
        /// The offsets below are added to the offset passed to WriteCommon, so CommonRed sits at
        /// absolute byte 45 (1 + 44) in a USB report and at 47 (3 + 44) in a kernel-layout BT
        /// report.
        /// </summary>
        public const int CommonFlag0 = 0;
        public const int CommonFlag1 = 1;
        public const int CommonMotorHigh = 2;
        public const int CommonMotorLow = 3;
        public const int CommonMuteButtonLed = 8;
        /// <summary>
        /// Each trigger block is DsState.TriggerBlockSize (11) bytes long: the right one fills
        /// 10..20 and the left one 21..31, so the two blocks are adjacent.
        /// </summary>
        public const int CommonRightTrigger = 10;
        public const int CommonLeftTrigger = 21;
        public const int CommonFlag2 = 38;
        public const int CommonLightbarSetup = 41;
        public const int CommonLedBrightness = 42;
        public const int CommonPlayerLeds = 43;
        public const int CommonRed = 44;
        public const int CommonGreen = 45;
        public const int CommonBlue = 46;

        // flag0 bits
        public const byte Flag0CompatibleVibration = 0x01;
        public const byte Flag0HapticsSelect = 0x02;
        public const byte Flag0RightTriggerEffect = 0x04;
        public const byte Flag0LeftTriggerEffect = 0x08;

        // flag1 bits
        public const byte Flag1MicMuteLed = 0x01;
        public const byte Flag1PowerSave = 0x02;
        public const byte Flag1Lightbar = 0x04;
        public const byte Flag1ReleaseLeds = 0x08;
        public const byte Flag1PlayerLeds = 0x10;

        // flag2 bits
        public const byte Flag2LedBrightness = 0x01;
        public const byte Flag2LightbarSetup = 0x02;
        public const byte Flag2CompatibleVibration2 = 0x04;

        // lightbar_setup values
        public const byte LightbarSetupLightOut = 0x02;

        /// <summary>
        /// Fill the 47-byte common field area at <paramref name="dest"/>[offset] from
        /// the target state. All bytes beyond the used set are zeroed.
        /// </summary>
        public static void WriteCommon(DsState state, byte[] dest, int offset)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (dest == null) throw new ArgumentNullException("dest");
            // The range check covers the whole 47-byte area, so a 48-byte buffer accepts only
            // offsets 0 and 1.
            if (offset < 0 || offset + CommonSize > dest.Length) throw new ArgumentOutOfRangeException("offset");

            // Zeroing first means a field whose control flag is off is sent as 0, even when dest
            // is a reused buffer that still holds an earlier report.
            Array.Clear(dest, offset, CommonSize);

            // Flags are gathered in locals while the fields are written and are stored at the end.
            // The haptics-select bit is set in every report, so with V1 rumble and no control
            // flags flag0 is 0x03.
            byte flag0 = Flag0HapticsSelect;
            byte flag1 = 0;
            byte flag2 = 0;

            // Exactly one of the two compatible-vibration bits is set: V2 sets 0x04 in flag2, and
            // any other RumbleMode value sets 0x01 in flag0.
            if (state.RumbleMode == RumbleFlagMode.V2) flag2 |= Flag2CompatibleVibration2;
            else flag0 |= Flag0CompatibleVibration;

            // Motor bytes are written whatever the control flags say; there is no switch for them.
            dest[offset + CommonMotorHigh] = state.MotorHigh;
            dest[offset + CommonMotorLow] = state.MotorLow;

            if (state.ControlTriggers)
            {
                // Both trigger bits go on together, so with V1 rumble flag0 becomes 0x02 | 0x01 |
                // 0x0C = 0x0F.
                flag0 |= (byte)(Flag0RightTriggerEffect | Flag0LeftTriggerEffect);
                // Copies exactly 11 bytes per side; DsState allocates its trigger arrays at that
                // size.
                Buffer.BlockCopy(state.RightTrigger, 0, dest, offset + CommonRightTrigger, DsState.TriggerBlockSize);
                Buffer.BlockCopy(state.LeftTrigger, 0, dest, offset + CommonLeftTrigger, DsState.TriggerBlockSize);
            }

            if (state.ControlLightbar)
            {
                flag1 |= Flag1Lightbar;
                dest[offset + CommonRed] = state.Lightbar.R;
                dest[offset + CommonGreen] = state.Lightbar.G;
                dest[offset + CommonBlue] = state.Lightbar.B;
            }

            if (state.ControlPlayerLeds)
            {
                flag1 |= Flag1PlayerLeds;
                dest[offset + CommonPlayerLeds] = state.PlayerLeds;
            }

            if (state.ControlMicLed)
            {
                flag1 |= Flag1MicMuteLed;
                dest[offset + CommonMuteButtonLed] = state.MicLed;
            }

            if (state.ControlLedBrightness)
            {
                flag2 |= Flag2LedBrightness;
                dest[offset + CommonLedBrightness] = state.LedBrightness;
            }

            // Unlike the other lights, this writes a fixed value rather than one taken from the
            // state.
            if (state.LightbarSetup)
            {
                flag2 |= Flag2LightbarSetup;
                dest[offset + CommonLightbarSetup] = LightbarSetupLightOut;
            }

            dest[offset + CommonFlag0] = flag0;
            dest[offset + CommonFlag1] = flag1;
            dest[offset + CommonFlag2] = flag2;
        }

        /// <summary>Build a USB output report into <paramref name="dest"/>. Returns outSize.</summary>
        public static int BuildUsb(DsState state, byte[] dest, int outSize)
        {
            CheckSize(dest, outSize, UsbMinSize);
            // Clears the whole outSize range, including bytes past the common area that
            // WriteCommon never touches, such as bytes 48..62 of a 63-byte report.
            Array.Clear(dest, 0, outSize);
            dest[0] = UsbReportId;
            WriteCommon(state, dest, UsbCommonOffset);
            // Returns outSize unchanged, so a caller can pass the result straight to a write of
            // that length.
            return outSize;
        }

        public static byte[] BuildUsb(DsState state, int outSize)
        {
            // The buffer is exactly outSize long, so CheckSize's buffer-length test passes here
            // and only the min/max bounds can fail.
            byte[] buf = new byte[outSize];
            BuildUsb(state, buf, outSize);
            return buf;
        }

        /// <summary>
        /// Build a Bluetooth output report (0x31, CRC-32 seeded with 0xA2 over [0,74)).
        /// <paramref name="outSize"/> must be at least 78.
        /// <paramref name="seq"/> is the report sequence number (0..15, stored in packet[1] &lt;&lt; 4).
        /// </summary>
        public static int BuildBt(DsState state, byte seq, byte[] dest, int outSize, BtLayout layout = BtLayout.Kernel)
        {
            CheckSize(dest, outSize, BtSize);
            Array.Clear(dest, 0, outSize);
            dest[0] = BtReportId;
            // Compact puts a fixed tag at byte 1, starts the common area at byte 2 and ignores
            // seq. Any other layout value takes the else branch.
            if (layout == BtLayout.Compact)
            {
                dest[1] = BtCompactTag;
                WriteCommon(state, dest, BtCompactCommonOffset);
            }
            else
            {
                // Only the low four bits of seq are kept, shifted into the high nibble: seq 18
                // keeps 2 and stores 0x20.
                dest[1] = (byte)((seq & 0x0F) << 4);
                dest[2] = BtTag;
                WriteCommon(state, dest, BtCommonOffset);
            }

            // The CRC always covers bytes 0..73 and lands at 74..77 whatever outSize is, so bytes
            // from 78 on stay zero and are not covered. It runs after every field is written,
            // because any later change to those bytes would no longer match it.
            uint crc = Crc32.ComputeSeeded(BtCrcSeed, dest, 0, BtCrcOffset);
            // Stored little-endian: a CRC of 0x12345678 becomes the bytes 78 56 34 12.
            dest[BtCrcOffset + 0] = (byte)(crc & 0xFF);
            dest[BtCrcOffset + 1] = (byte)((crc >> 8) & 0xFF);
            dest[BtCrcOffset + 2] = (byte)((crc >> 16) & 0xFF);
            dest[BtCrcOffset + 3] = (byte)((crc >> 24) & 0xFF);
            return outSize;
        }

        public static byte[] BuildBt(DsState state, byte seq, int outSize, BtLayout layout = BtLayout.Kernel)
        {
            byte[] buf = new byte[outSize];
            BuildBt(state, seq, buf, outSize, layout);
            return buf;
        }

        /// <summary>Convenience dispatch by transport.</summary>
        public static int Build(DsTransport transport, DsState state, byte seq, byte[] dest, int outSize,
            BtLayout layout = BtLayout.Kernel)
        {
            // seq and layout matter only for Bluetooth and USB ignores them; an enum value outside
            // the two cases throws before anything is written.
            switch (transport)
            {
                case DsTransport.Usb: return BuildUsb(state, dest, outSize);
                case DsTransport.Bluetooth: return BuildBt(state, seq, dest, outSize, layout);
                default: throw new ArgumentException("unknown transport", "transport");
            }
        }

        /// <summary>Validate CRC of a full BT report.</summary>
        public static bool BtCrcValid(byte[] report)
        {
            // Null or too-short input returns false rather than throwing.
            if (report == null || report.Length < BtSize) return false;
            uint crc = Crc32.ComputeSeeded(BtCrcSeed, report, 0, BtCrcOffset);
            // Reassembles the four stored bytes little-endian, in the same order BuildBt writes
            // them.
            uint stored = (uint)report[BtCrcOffset] | ((uint)report[BtCrcOffset + 1] << 8) | ((uint)report[BtCrcOffset + 2] << 16) | ((uint)report[BtCrcOffset + 3] << 24);
            return crc == stored;
        }

        /// <summary>
        /// Checks run in the order null, lower bound, upper bound, buffer length, so a null buffer
        /// is reported before a bad size. On success, outSize lies in [min, 1024] and fits in dest.
        /// </summary>
        private static void CheckSize(byte[] dest, int outSize, int min)
        {
            if (dest == null) throw new ArgumentNullException("dest");
            if (outSize < min) throw new ArgumentOutOfRangeException("outSize", outSize, "report needs at least " + min + " bytes");
            if (outSize > MaxReportSize) throw new ArgumentOutOfRangeException("outSize", outSize, "report larger than " + MaxReportSize);
            if (dest.Length < outSize) throw new ArgumentException("buffer smaller than outSize", "dest");
        }
    }
}
