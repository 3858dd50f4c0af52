using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>The byte-sum check and the CRC-16 of the UDF packets.</summary>
    public static class Checksum
    {
        /// <summary>The sum of data[0] to data[count - 1], modulo 256.</summary>
        public static byte Sum(IList<byte> data, int count)
        {
            byte sum = 0;
            for (var i = 0; i < count; i++)
            {
                sum += data[i];
            }

            return sum;
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial value 0xFFFF, no reflection, no final
        /// XOR) of length bytes from data[start].
        /// </summary>
        public static ushort CRC16(IList<byte> data, int start, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = start; i < start + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
