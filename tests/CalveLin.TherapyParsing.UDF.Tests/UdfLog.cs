using System;
using System.Collections.Generic;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.UDF.Decoders;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Frames UDF packets the way the packet decoders read them: major version, two-byte length,
    /// type, family, family content version, header fields, header BCC (byte sum mod 256 of every
    /// byte before it), payload, then the CRC of the payload (CRC-16/CCITT-FALSE for versions 1
    /// and 2, CRC-32 for version 3; left out when the payload is empty). Multi-byte fields are
    /// big-endian.
    /// </summary>
    public static class UdfLog
    {
        public const byte EventType = 1;
        public const byte PeriodicType = 2;
        public const byte GetConfigResponseType = 4;
        public const byte SetConfigRequestType = 5;
        public const byte SetConfigResponseType = 6;

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>Decodes a log as a program does: Create with its major version, then Convert.</summary>
        public static (UDFDownload Download, PatientTherapyDeviceData Ptd) Decode(byte[] log)
        {
            var factory = new UnifiedDeviceDataFormatFactory(log[0]);
            var download = (UDFDownload)factory.Create(log);
            var ptd = new PatientTherapyDeviceData();
            factory.Convert(ptd, download);
            return (download, ptd);
        }

        /// <summary>Joins packets (or payload pieces) into one byte array.</summary>
        public static byte[] Log(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>A time stamp as the decoders read it: seconds since 1970-01-01.</summary>
        public static uint Time(DateTime time)
        {
            return (uint)(time - Epoch).TotalSeconds;
        }

        public static byte[] Be16(int value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] Be32(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Any packet: common header, the given header fields, BCC, payload and CRC.
        /// </summary>
        public static byte[] Packet(byte version, byte type, byte family, byte fcv, byte[] headerFields, byte[] payload)
        {
            var crcLength = payload.Length == 0 ? 0 : (version == 3 ? 4 : 2);
            var length = 6 + headerFields.Length + 1 + payload.Length + crcLength;
            var bytes = new List<byte> { version, (byte)(length >> 8), (byte)length, type, family, fcv };
            bytes.AddRange(headerFields);
            bytes.Add((byte)bytes.Sum(b => b));
            bytes.AddRange(payload);
            if (crcLength == 2)
            {
                bytes.AddRange(Be16(Crc16(payload)));
            }
            else if (crcLength == 4)
            {
                bytes.AddRange(Be32(Crc32(payload)));
            }

            return bytes.ToArray();
        }

        /// <summary>Version 1 event packet: log ID, one-byte session ID, time stamp.</summary>
        public static byte[] V1Event(byte family, byte fcv, byte logId, byte sessionId, uint time, params byte[] payload)
        {
            return Packet(1, EventType, family, fcv, Log(new[] { logId, sessionId }, Be32(time)), payload);
        }

        /// <summary>Version 2 event packet: log ID, four-byte session ID, time stamp.</summary>
        public static byte[] V2Event(byte family, byte fcv, byte logId, uint sessionId, uint time, params byte[] payload)
        {
            return Packet(2, EventType, family, fcv, Log(new[] { logId }, Be32(sessionId), Be32(time)), payload);
        }

        /// <summary>
        /// Version 3 event packet: log ID, session ID, time stamp, then the event dictionary
        /// (count, then ID and size of each event kind in the payload).
        /// </summary>
        public static byte[] V3Event(byte family, byte fcv, byte logId, uint sessionId, uint time, (byte Id, byte Size)[] dictionary, params byte[] payload)
        {
            var entries = dictionary.SelectMany(e => new[] { e.Id, e.Size }).ToArray();
            return Packet(3, EventType, family, fcv, Log(new[] { logId }, Be32(sessionId), Be32(time), new[] { (byte)dictionary.Length }, entries), payload);
        }

        /// <summary>
        /// Version 2 or 3 periodic packet: log ID, session ID, time stamp, record count, seconds per
        /// record, channel descriptors (type, samples per record, and for version 3 bits per
        /// sample), compression scheme.
        /// </summary>
        public static byte[] Periodic(byte version, byte family, byte fcv, byte logId, uint sessionId, uint time, int records, byte secondsPerRecord, (byte Type, int Samples, byte Bits)[] channels, byte compression, params byte[] payload)
        {
            var descriptors = channels.SelectMany(c => version == 3 ? Log(new[] { c.Type }, Be16(c.Samples), new[] { c.Bits }) : Log(new[] { c.Type }, Be16(c.Samples))).ToArray();
            var header = Log(new[] { logId }, Be32(sessionId), Be32(time), Be16(records), new[] { secondsPerRecord, (byte)channels.Length }, descriptors, new[] { compression });
            return Packet(version, PeriodicType, family, fcv, header, payload);
        }

        /// <summary>Get config response (versions 1 to 3): status at 6, BCC at 7, payload from 8.</summary>
        public static byte[] GetConfigResponse(byte version, byte family, byte fcv, byte status, params byte[] payload)
        {
            return Packet(version, GetConfigResponseType, family, fcv, new[] { status }, payload);
        }

        /// <summary>Set config request (versions 1 to 3): BCC at 6, payload (parameter ID, values) from 7.</summary>
        public static byte[] SetConfigRequest(byte version, byte family, byte fcv, params byte[] payload)
        {
            return Packet(version, SetConfigRequestType, family, fcv, new byte[0], payload);
        }

        /// <summary>Set config response (versions 1 to 3): status at 6, BCC at 7, nothing else.</summary>
        public static byte[] SetConfigResponse(byte version, byte family, byte fcv, byte status)
        {
            return Packet(version, SetConfigResponseType, family, fcv, new[] { status }, new byte[0]);
        }

        /// <summary>CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF).</summary>
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }

        /// <summary>CRC-32 (IEEE, reflected poly 0xEDB88320).</summary>
        public static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }

            return ~crc;
        }
    }
}
