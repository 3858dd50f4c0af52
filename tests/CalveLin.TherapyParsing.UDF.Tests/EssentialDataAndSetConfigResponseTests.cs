/*
 * Tests for two UnifiedDeviceDataFormatFactory operations. FilterUDFDownToEssentialTherapyData
 * picks whole packets back out of a decoded download as bytes, and DecodeSetConfigResponse decodes
 * a set-config response for versions 1 to 3. The fixtures come from ConvertTests and UdfLog;
 * damaged packets are made by incrementing one byte, which breaks a checksum. StatusOf reads the
 * config status from each version's own response type.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// UnifiedDeviceDataFormatFactory.FilterUDFDownToEssentialTherapyData and
    /// DecodeSetConfigResponse.
    /// </summary>
    public class EssentialDataAndSetConfigResponseTests
    {
        private const byte Xpap = (byte)FamilyTypes.XPAPFamily;
        /// <summary>
        /// Shared with ConvertTests so that V2Session packets made here line up with that fixture.
        /// </summary>
        private static readonly DateTime Start = ConvertTests.Start;

        [Fact]
        public void Version2EssentialDataIsTheValidThenTheInvalidCompliancePackets()
        {
            var compliance = ConvertTests.V2Session(7, Start);
            // Session 8, one day later, so it differs from the valid packet.
            var damaged = ConvertTests.V2Session(8, Start.AddDays(1));
            // Changing the last byte breaks the packet's CRC, as PacketFramingTests shows, so this
            // packet decodes as invalid.
            damaged[damaged.Length - 1]++;
            // This waveform packet names session 7, so it attaches to that session as periodic
            // data, but it is not part of the essential output.
            var waveform = UdfLog.Periodic(2, Xpap, 2, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, 7, UdfLog.Time(Start.AddSeconds(120)), 2, 1, new[] { ((byte)0, 25, (byte)0) }, 0, new byte[50]);
            // An error log decodes to a device diagnostic, which is also left out of the essential
            // output.
            var errorLog = UdfLog.V2Event(Xpap, 2, (byte)SessionPacketLogs.UdfLogTypeErrors, 0, UdfLog.Time(Start), UdfLog.Log(new byte[] { 1 }, UdfLog.Be32(UdfLog.Time(Start)), UdfLog.Be32(0x1234)));
            var factory = new UnifiedDeviceDataFormatFactory(2);
            // The damaged packet comes first in the log on purpose, to check the output order.
            var download = (UDFDownload)factory.Create(UdfLog.Log(damaged, waveform, errorLog, compliance));

            var essential = factory.FilterUDFDownToEssentialTherapyData(download);

            Assert.Single(download.InvalidPackets);
            Assert.Single(download.DeviceDiagnostics);
            Assert.True(Assert.Single(download.Sessions).HasPeriodicData);
            // The result is the raw bytes, valid packets before invalid ones, regardless of their
            // order in the log.
            Assert.Equal(UdfLog.Log(compliance, damaged), essential);
        }

        [Fact]
        public void Version1EssentialDataIsTheValidPacketsThatAreNotDeviceOrErrorLogs()
        {
            var damaged = UDFv1LogTests.AutoSession();
            // Byte 12 is the version 1 header BCC (see PacketFramingTests.BccIndex), so this
            // packet fails its header check.
            damaged[12]++;
            var factory = new UnifiedDeviceDataFormatFactory(1);
            var download = factory.Create(UdfLog.Log(UDFv1LogTests.DeviceLog(), damaged, UDFv1LogTests.CpapSession()));

            // Unlike version 2, version 1 output drops the invalid packet, and it also drops the
            // device log.
            Assert.Equal(UDFv1LogTests.CpapSession(), factory.FilterUDFDownToEssentialTherapyData(download));
        }

        [Fact]
        public void InputThatIsNotAUdfDownloadGivesNoEssentialData()
        {
            // A format that is not a UDF download gives an empty result rather than an exception.
            Assert.Empty(new UnifiedDeviceDataFormatFactory(2).FilterUDFDownToEssentialTherapyData(new ConvertTests.OtherDataFormat()));
        }

        [Theory]
        [InlineData(1, 0, UDFParserErrorType.BAD_BODY_CRC)]
        [InlineData(2, 2, UDFParserErrorType.BadBCCComputedValue)]
        [InlineData(3, 6, UDFParserErrorType.RecordedComputedBCCMismatch)]
        public void SetConfigResponseDecodesWithItsStatusAndADamagedOneWithItsChecksumError(byte version, byte fcv, UDFParserErrorType error)
        {
            var factory = new UnifiedDeviceDataFormatFactory(version);
            var response = UdfLog.SetConfigResponse(version, Xpap, fcv, 1);

            // ToList copies the bytes, so the change to response on the next line does not affect
            // this decode.
            var decoded = factory.DecodeSetConfigResponse(response.ToList());
            // Byte 7 hits a checksum in every version, but the error reported differs: body CRC
            // for version 1, BCC for versions 2 and 3.
            response[7]++;
            var damaged = factory.DecodeSetConfigResponse(response.ToList());

            Assert.Empty(decoded.Errors);
            Assert.Equal(PacketTypes.ConfigChangeResponse, decoded.PacketType);
            // Status 1 is named Fail in all three versions' status enums.
            Assert.Equal("Fail", StatusOf(decoded));
            Assert.Equal(error, Assert.Single(damaged.Errors).ErrorType);
        }

        [Theory]
        [InlineData(2, 2, UDFParserErrorType.BadGetConfigResponseValue)]
        [InlineData(3, 6, UDFParserErrorType.UnrecognizedConfigStatus)]
        public void SetConfigResponseStatusThatNoStatusNamesIsItsError(byte version, byte fcv, UDFParserErrorType error)
        {
            // Status 2 matches no status name, so it is reported as an error rather than decoded.
            var response = UdfLog.SetConfigResponse(version, Xpap, fcv, 2);

            var decoded = new UnifiedDeviceDataFormatFactory(version).DecodeSetConfigResponse(response.ToList());

            Assert.Equal(error, Assert.Single(decoded.Errors).ErrorType);
        }

        [Fact]
        public void SetConfigResponseOfAnotherMajorVersionIsAnInvalidPacket()
        {
            // A version 4 response given to a version 2 factory is typed UDFInvalidTypePacket, not
            // a response packet.
            var response = UdfLog.SetConfigResponse(4, Xpap, 2, 0);

            var decoded = new UnifiedDeviceDataFormatFactory(2).DecodeSetConfigResponse(response.ToList());

            Assert.IsType<UDFInvalidTypePacket>(decoded);
            Assert.Equal(UDFParserErrorType.UnexpectedMajorVersion, Assert.Single(decoded.Errors).ErrorType);
        }

        /// <summary>
        /// Each version's response type has its own ConfigStatus enum; the name is compared as text
        /// so one assertion fits all three. Any other type returns null, which fails the assertion.
        /// </summary>
        private static string StatusOf(UDFPacket packet)
        {
            switch (packet)
            {
                case SetConfigResponsePacket v1:
                    return v1.ConfigStatus.ToString();
                case UDFv2SetConfigResponsePacket v2:
                    return v2.ConfigStatus.ToString();
                case UDFv3SetConfigResponsePacket v3:
                    return v3.ConfigStatus.ToString();
                default:
                    return null;
            }
        }
    }
}
