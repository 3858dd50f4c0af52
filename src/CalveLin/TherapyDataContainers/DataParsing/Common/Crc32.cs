/*
 * Computes the standard CRC-32 of a slice of a byte list, using a 256-entry table that is built
 * once, before the class is first used, so each data byte costs one table lookup.
 */
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>The standard CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320).</summary>
    public static class Crc32
    {
        private static readonly uint[] table = Crc32.BuildTable();

        /// <summary>The CRC-32 of length bytes from data[start].</summary>
        public static uint ComputeCRC(IList<byte> data, int start, int length)
        {
            var crc = 0xFFFFFFFFu;
            for (var i = start; i < start + length; i++)
            {
                crc = Crc32.table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }

            // The final inversion makes an empty slice return 0, and the ASCII bytes of 123456789
            // give 0xCBF43926.
            return ~crc;
        }

        private static uint[] BuildTable()
        {
            var result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var bit = 0; bit < 8; bit++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }

                result[n] = c;
            }

            return result;
        }
    }
}
