using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.UDF.Decoders
{
    public static class ParsingSupport
    {
        /// <summary>
        /// Checks a byte value against the valid values in a given enumeration 
        /// and if valid, outputs that value otherwise throws an exception
        /// </summary>
        /// <typeparam name="T">enumeration type of the value being to map to</typeparam>
        /// <param name="value">value to be converted to an enumeration literal</param>
        /// <param name="exceptionString">Message to be printed if unable to convert</param>
        /// <param name="exceptionArg">identifies the type of UDF error that occurred</param>
        /// <param name="enumerationLiteral"></param>
        public static void ConvertIntToEnum<T>(int value, string exceptionString, UDFParserErrorType exceptionArg, out T enumerationLiteral)
        {
            // T must be an enum whose underlying type is int, because Enum.IsDefined throws
            // ArgumentException otherwise. A value must match one declared member, so a
            // combination of flags that is not itself declared is rejected.
            if (Enum.IsDefined(typeof(T), value))
                enumerationLiteral = (T)Enum.ToObject(typeof(T), value);
            else
                throw new UdfException(exceptionString, exceptionArg, value);
        }

        /// <summary>
        /// Reads All Packets Where Session ID exceeds the last session id known in previous read
        /// </summary>
        /// <param name="logBytes"></param>
        /// <param name="lastAppSessionID"></param>
        /// <returns></returns>
        public static List<byte> ReadNewPackets(List<byte> logBytes, uint lastAppSessionID)
        {
            // Only packets whose session ID is newer are copied, byte for byte and in their
            // original order. Older packets are stepped over.
            var newPackets = new List<byte>();

            uint index = 0;
            var listCount = logBytes.Count;
            // Each packet needs an 11-byte header (offsets 0 to 10) before it can be read. A
            // trailing fragment shorter than that is dropped without an error.
            while (index + 10 < listCount)
            {
                // Little-endian size of the whole packet, header included, since the index
                // advances by this amount. Bytes 0x34 at offset 1 and 0x01 at offset 2 give 0x0134
                // = 308.
                var packetSize = (uint)logBytes[(int)index + 2] << 8 | logBytes[(int)index + 1];
                var packetVersion = logBytes[(int)index];
                if (packetVersion < 0x02)
                {
                    throw new Encore.Exception.EncoreNetException("This method only works with UDF version 2. Invalid UDF version encountered : " + packetVersion);
                }
                // A size of zero would never advance the index, so the loop would never end.
                if (packetSize == 0)
                {
                    throw new Encore.Exception.EncoreNetException("Invalid UDF packet size encountered : " + packetSize);
                }
                // Little-endian 32-bit session ID taken from offsets 7 to 10.
                var packetAppSessionID = ((uint)logBytes[(int)index + 10] << 24 | (uint)logBytes[(int)index + 9] << 16 | (uint)logBytes[(int)index + 8] << 8 | logBytes[(int)index + 7]);

                if (packetAppSessionID > lastAppSessionID)
                {
                    // The sum is widened to ulong so a large size cannot wrap. Only packets that
                    // will be copied are checked; an overlong skipped packet just ends the loop.
                    if ((ulong)index + packetSize > (ulong)listCount)
                    {
                        throw new Encore.Exception.EncoreNetException("UDF packet size exceeds available log data : " + packetSize);
                    }
                    newPackets.AddRange(logBytes.GetRange((int)index, (int)packetSize));
                }

                index += packetSize;
            }
            return newPackets;
        }
    }
}
