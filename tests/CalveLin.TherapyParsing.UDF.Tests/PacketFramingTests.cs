/*
 * Tests packet framing. UDFv1Parser.DecodeLogPackets splits version 1 logs and
 * UDFvNPacketDecoder.DecodeLogPackets splits versions 2 and 3, reading each packet's big-endian
 * length from bytes 1–2 and checking its header BCC and payload CRC. A bad checksum or unknown log
 * ID becomes an error on that packet alone, and decoding goes on. A length that cannot be framed
 * makes Create return null for the whole log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyParsing.UDF.Decoders;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv1;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// The packet decoders split a log into packets by their big-endian lengths and check each
    /// packet's header BCC and payload CRC.
    /// </summary>
    public class PacketFramingTests
    {
        private static readonly uint Time = UdfLog.Time(new DateTime(2024, 3, 1, 22, 0, 0));

        [Theory]
        [InlineData(1, UDFParserErrorType.BAD_BODY_CRC, UDFParserErrorType.BAD_RAW_PACKET_CRC)]
        [InlineData(2, UDFParserErrorType.BadBCCComputedValue, UDFParserErrorType.BadCRCComputedValue)]
        [InlineData(3, UDFParserErrorType.RecordedComputedBCCMismatch, UDFParserErrorType.RecordedComputedCRC32Mismatch)]
        public void WrongHeaderBccOrCrcIsThatPacketsErrorOnly(byte version, UDFParserErrorType bccError, UDFParserErrorType crcError)
        {
            var badBcc = Event(version);
            // Incrementing the byte at the version's BCC position breaks only the header check.
            badBcc[BccIndex(version)]++;
            var badCrc = Event(version);
            // The last byte is part of the payload CRC, so this breaks only the CRC check.
            badCrc[badCrc.Length - 1]++;

            var packets = Decode(version, UdfLog.Log(Event(version), badBcc, badCrc));

            // All three packets are still framed; each error stays with its own packet.
            Assert.Equal(3, packets.Count);
            Assert.Empty(packets[0].Errors);
            Assert.Equal(bccError, Assert.Single(packets[1].Errors).ErrorType);
            Assert.Equal(crcError, Assert.Single(packets[2].Errors).ErrorType);
        }

        [Theory]
        [InlineData(2, UDFParserErrorType.BadUDFLogSessionValue)]
        [InlineData(3, UDFParserErrorType.UnrecognizedPacketLogId)]
        public void LogIdThatNoLogNamesIsThatPacketsError(byte version, UDFParserErrorType error)
        {
            // Relies on SummaryRun + 1 not being a member of SessionPacketLogs.
            var logId = (byte)(SessionPacketLogs.SummaryRun + 1);
            var packet = version == 2 ? UdfLog.V2Event(0, 2, logId, 1, Time, 1) : UdfLog.V3Event(0, 6, logId, 1, Time, new[] { ((byte)1, (byte)0) }, 1);

            Assert.Equal(error, Assert.Single(Assert.Single(Decode(version, packet)).Errors).ErrorType);
        }

        /// <summary>
        /// Lengths 5 and 6 are below the shortest packet; 19 and 22 are one byte more than the 18
        /// or 21 bytes actually present.
        /// </summary>
        [Theory]
        [InlineData(1, 5)]
        [InlineData(1, 19)]
        [InlineData(2, 6)]
        [InlineData(2, 22)]
        public void PacketLengthUnderTheShortestPacketOrPastTheEndOfTheLogGivesNull(byte version, int length)
        {
            // The last packet claims the given length; a short one is cut to that length, so only
            // the length check stops it (the whole packet is 18 bytes for version 1, 21 for 2).
            var last = Event(version).Take(length).ToArray();
            // Bytes 1 and 2 hold the packet length, high byte first; byte 0 is the version.
            last[1] = (byte)(length >> 8);
            last[2] = (byte)length;
            var log = UdfLog.Log(Event(version), last);

            // A framing failure makes Create return null for the whole log, even though the first
            // packet is valid.
            Assert.Null(new UnifiedDeviceDataFormatFactory(version).Create(log));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TwoBytesLeftAfterTheLastPacketGiveNull(byte version)
        {
            // Two bytes are too few to hold the version and the whole two-byte length, so the log
            // cannot be framed.
            var log = UdfLog.Log(Event(version), new byte[] { version, 0 });

            Assert.Null(new UnifiedDeviceDataFormatFactory(version).Create(log));
        }

        [Fact]
        public void RecordReadPastTheEndOfThePayloadMakesThePacketInvalid()
        {
            // A CPAP setting record with only one of its two pressure bytes ends the payload.
            var payload = UdfLog.Log(new byte[] { 0, 8, 0, 0 }, UdfLog.Be32(Time), new byte[] { 3, 5, 0, 0, 3 }, new byte[] { 12, 5, 0, 0, 0 }, new byte[] { 13, 6, 0, 0, 4 });
            // A valid session followed by a packet whose last record is truncated; both frame
            // correctly.
            var log = UdfLog.Log(UDFv1LogTests.CpapSession(), UdfLog.V1Event(0, 0, (byte)SessionPacketLogs.SummaryRun, 2, Time, payload));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(log);

            // Reading past the payload marks only that packet as InvalidPacket, and the valid
            // session still decodes.
            Assert.Equal(UDFParserErrorType.InvalidPacket, Assert.Single(Assert.Single(download.InvalidPackets).Errors).ErrorType);
            Assert.Single(download.Sessions);
        }

        /// <summary>An event packet with a three-byte payload that the decoders frame but do not parse.</summary>
        private static byte[] Event(byte version)
        {
            switch (version)
            {
                case 1:
                    return UdfLog.V1Event(0, 0, (byte)SessionPacketLogs.SummaryRun, 1, Time, 1, 2, 3);
                case 2:
                    return UdfLog.V2Event(0, 2, 0, 1, Time, 1, 2, 3);
                default:
                    return UdfLog.V3Event(0, 6, 0, 1, Time, new[] { ((byte)1, (byte)2) }, 1, 2, 3);
            }
        }

        /// <summary>
        /// The offsets 12, 15 and 18 are where versions 1, 2 and 3 keep the header BCC.
        /// </summary>
        private static int BccIndex(byte version)
        {
            return version == 1 ? 12 : version == 2 ? 15 : 18;
        }

        private static List<UDFPacket> Decode(byte version, byte[] log)
        {
            // Version 1 has its own parser instance; versions 2 and 3 share the static decoder.
            return version == 1 ? new UDFv1Parser().DecodeLogPackets(log) : UDFvNPacketDecoder.DecodeLogPackets(log);
        }
    }
}
