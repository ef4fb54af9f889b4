using System;

namespace DualSenseHaptics.Core
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, polynomial 0x04C11DB7 reflected to 0xEDB88320, init 0xFFFFFFFF,
    /// final XOR 0xFFFFFFFF), the checksum of Bluetooth DualSense output reports.
    /// </summary>
    public static class Crc32
    {
        public const uint Polynomial = 0xEDB88320u;
        public const uint Start = 0xFFFFFFFFu;   // initial value

        /// <summary>
        /// Built once per type. Entry i is the CRC of byte i after its 8 bit-steps, so each later
        /// byte costs one table lookup.
        /// </summary>
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0u ? Polynomial ^ (c >> 1) : (c >> 1);
                t[i] = c;
            }
            return t;
        }

        /// <summary>CRC over the whole range, from the initial value, inverted at the end.</summary>
        public static uint Compute(byte[] data, int offset, int count)
        {
            return Finish(Update(Start, data, offset, count));
        }

        public static uint Compute(byte[] data)
        {
            return Compute(data, 0, data.Length);
        }

        /// <summary>CRC over one seed byte followed by the range.</summary>
        public static uint ComputeSeeded(byte seed, byte[] data, int offset, int count)
        {
            // The seed byte is folded in first, as if it came before the range, without copying
            // the buffer.
            return Finish(Update(UpdateByte(Start, seed), data, offset, count));
        }

        public static uint Finish(uint crc)
        {
            return ~crc;
        }

        public static uint UpdateByte(uint crc, byte b)
        {
            return Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        public static uint Update(uint crc, byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException("data");
            // The range is checked before the loop. offset + count could overflow for huge counts,
            // and the loop then runs zero times.
            if (offset < 0 || count < 0 || offset + count > data.Length)
                throw new ArgumentOutOfRangeException("count");
            for (int i = offset; i < offset + count; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
