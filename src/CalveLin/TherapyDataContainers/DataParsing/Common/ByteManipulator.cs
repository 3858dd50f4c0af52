using System;
using System.Collections;
using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.Common
{
    /// <summary>
    /// Reads multi-byte values in one byte order. Reads over an enumerator start on its current
    /// byte and leave it on the last byte read.
    /// </summary>
    public class ByteManipulator
    {
        private readonly bool bigendian;

        /// <summary>With bigendian true the first byte read is the most significant.</summary>
        public ByteManipulator(bool bigendian)
        {
            this.bigendian = bigendian;
        }

        /// <summary>Reads numBits bits from bit startBit (bit 0 the least significant) of the byte at index.</summary>
        public static uint ExtractBits(IList data, int index, int startBit, int numBits)
        {
            var value = Convert.ToUInt32(data[index]);
            return (value >> startBit) & ((1u << numBits) - 1);
        }

        public ushort TwoByte(byte first, byte second)
        {
            return (ushort)this.Combine(new[] { first, second });
        }

        public ushort TwoByte(IList<byte> data, int index)
        {
            return this.TwoByte(data[index], data[index + 1]);
        }

        public ushort TwoByte(ByteEnumerator enumerator)
        {
            var first = enumerator.CurrentByte;
            enumerator.MoveNext();
            return this.TwoByte(first, enumerator.CurrentByte);
        }

        public uint FourByte(IList<byte> data, int index)
        {
            return this.Combine(new[] { data[index], data[index + 1], data[index + 2], data[index + 3] });
        }

        public uint FourByte(ByteEnumerator enumerator)
        {
            var bytes = new byte[4];
            bytes[0] = enumerator.CurrentByte;
            for (var i = 1; i < bytes.Length; i++)
            {
                enumerator.MoveNext();
                bytes[i] = enumerator.CurrentByte;
            }

            return this.Combine(bytes);
        }

        public uint TryTwoByte(DataEnumerator enumerator)
        {
            return this.TryRead(enumerator, 2);
        }

        /// <summary>Reads a signed (two's complement) two-byte value.</summary>
        public int TryTwoByteSigned(DataEnumerator enumerator)
        {
            return (short)this.TryRead(enumerator, 2);
        }

        public uint TryThreeByte(DataEnumerator enumerator)
        {
            return this.TryRead(enumerator, 3);
        }

        public uint TryFourByte(DataEnumerator enumerator)
        {
            return this.TryRead(enumerator, 4);
        }

        /// <summary>The four bytes of value, in this manipulator's byte order.</summary>
        public byte[] UintToFourByte(uint value)
        {
            var bytes = new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            if (!this.bigendian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        private uint TryRead(DataEnumerator enumerator, int count)
        {
            var bytes = new byte[count];
            bytes[0] = enumerator.CurrentByte;
            for (var i = 1; i < count; i++)
            {
                bytes[i] = enumerator.TryGetNext();
            }

            return this.Combine(bytes);
        }

        private uint Combine(byte[] bytes)
        {
            uint value = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                var b = this.bigendian ? bytes[i] : bytes[bytes.Length - 1 - i];
                value = (value << 8) | b;
            }

            return value;
        }
    }
}
