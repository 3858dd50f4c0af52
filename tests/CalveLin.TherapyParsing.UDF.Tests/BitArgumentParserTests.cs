using System;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;
using SCD = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.XpapFC6SuperComplianceDetailsEventCodes;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// How the bit-argument parser splits a version 3 payload into records by the packet's event
    /// dictionary and the embedded format files (the decoded log cases are in UDFv3XpapLogTests).
    /// </summary>
    public class BitArgumentParserTests
    {
        [Fact]
        public void RecordsOfOneFormatIdMergeUntilTheirFormatIsFilled()
        {
            // Length of episode (4 bytes) declared as 2-byte events: time 600 s, then a 20 s
            // episode that began 5 s before.
            var payload = UdfLog.Log(new[] { (byte)SCD.LengthOfEpisodeEvent }, UdfLog.Be16(600), new byte[] { (byte)SCD.LengthOfEpisodeEvent, 20, 5 });
            var details = UdfLog.V3Event(UDFv3XpapLogTests.Xpap, 6, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, 1, UdfLog.Time(UDFv3XpapLogTests.Start1), new (byte, byte)[] { ((byte)SCD.LengthOfEpisodeEvent, 2) }, payload);

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(UDFv3XpapLogTests.Session(1, UDFv3XpapLogTests.Start1), details));

            Assert.Empty(download.InvalidPackets);
            var episode = Assert.Single(download.FindSession(1).EventLog.OfType<DurationBasedTherapyEvent>());
            Assert.Equal(DurationBasedTherapyEventType.Spontaneous, episode.Type);
            Assert.Equal(TimeSpan.FromSeconds(595), episode.EventRelativeTime);
            Assert.Equal(TimeSpan.FromSeconds(20), episode.Duration);
        }

        [Theory]
        [InlineData(1, 6, UDFParserErrorType.UndeclaredEvent)]
        [InlineData(0, 4, UDFParserErrorType.InvalidData)]
        public void ErrorLogEntryNotMatchingItsDeclarationIsRefused(byte declaredId, byte declaredSize, UDFParserErrorType expected)
        {
            // One format 0 entry (code and time, 6 bytes), declared under another ID, or shorter
            // than its format, so that merging the next record runs past the payload.
            var payload = UdfLog.Log(new byte[] { 0 }, UdfLog.Be16(0x0123), UdfLog.Be32(0x10000000));
            var errorLog = UdfLog.V3Event(UDFv3XpapLogTests.Xpap, 6, (byte)SessionPacketLogs.UdfLogTypeErrors, 0, 0x10000000, new[] { (declaredId, declaredSize) }, payload);

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(errorLog, UDFv3XpapLogTests.DiagnosticLog(SessionPacketLogs.UdfLogTypeErrors, 7, UDFv3XpapLogTests.Start1)));

            Assert.Equal(expected, Assert.Single(Assert.Single(download.InvalidPackets).Errors).ErrorType);
            Assert.Equal(7, Assert.Single(download.DeviceDiagnostics).Code);
        }
    }
}
