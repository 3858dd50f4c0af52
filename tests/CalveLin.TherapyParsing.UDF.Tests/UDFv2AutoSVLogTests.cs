/*
 * Builds AutoSV version 2 logs byte by byte for family content versions 1 and 2 and checks what
 * the decoder makes of them. Session and Details lay out one super compliance packet and one
 * details packet per session, and P converts each pressure into the unit of the given FCV so the
 * same cmH2O values serve both versions. The first test decodes through UdfLog.Decode and checks
 * sessions, prescription, events, summary statistics, periodic channels and device diagnostics.
 * The second sends a details packet twice through the factory and checks that only the repeat is
 * refused.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 2 AutoSV logs (FCV 1 and 2). Each session is a super compliance packet (begin with
    /// the prescription, connect at 60 s, disconnect an hour later with its statistics, end) and
    /// a details event packet (an obstructive apnea and a two-minute snapshot).
    /// </summary>
    public class UDFv2AutoSVLogTests
    {
        private const byte AutoSV = (byte)FamilyTypes.AutoSVFamily;
        /// <summary>
        /// The two starts are a day apart so the sessions never share a start time, which would be
        /// refused as a duplicate session.
        /// </summary>
        private static readonly DateTime Start1 = new DateTime(2024, 3, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void AutoSVLogDecodesSessionsWithDetailsSettingsSummariesAndDiagnostics(byte fcv)
        {
            // An error log with one record: ID 0x21, a time 30 minutes into the first session and
            // a further 32-bit value; it is expected to yield a HardwareFault diagnostic with code
            // 0x21.
            var errorLog = UdfLog.Log(new byte[] { 0x21 }, UdfLog.Be32(UdfLog.Time(Start1.AddMinutes(30))), UdfLog.Be32(0xCAFE));
            // Each session's compliance packet precedes its details packet. The waveform for
            // session 1 starts at 60 s, inside its connection, and an Erased compliance packet for
            // session 3, an error log and a set config request follow, none of them expected to be
            // refused.
            var log = UdfLog.Log(
                Session(fcv, 1, Start1),
                Details(fcv, 1, Start1),
                UdfLog.Periodic(2, AutoSV, fcv, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, 1, UdfLog.Time(Start1.AddSeconds(60)), 2, 1, new (byte, int, byte)[] { (0, 5, 8), (1, 5, 8) }, 0, new byte[20]),
                Session(fcv, 2, Start2),
                Details(fcv, 2, Start2),
                UdfLog.V2Event(AutoSV, fcv, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, 3, UdfLog.Time(Start2.AddDays(1)), (byte)AutosvComplianceEventCodes.Erased),
                UdfLog.V2Event(AutoSV, fcv, (byte)SessionPacketLogs.UdfLogTypeErrors, 0, UdfLog.Time(Start1), errorLog),
                UdfLog.SetConfigRequest(2, AutoSV, fcv, (byte)AutosvConfigurationParameters.PatientAlarmSettings, 2, 0, 1));
            // UdfLog.Decode returns both the download and the converted ptd; the session
            // assertions below read from ptd.
            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            // Exactly two diagnostics: the error record, and the Erased compliance event, which
            // becomes a PresetChange instead of a third session.
            Assert.Equal(2, download.DeviceDiagnostics.Count);
            Assert.Contains(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.HardwareFault && d.Code == 0x21);
            Assert.Contains(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.PresetChange && d.Code == (ushort)AutosvComplianceEventCodes.Erased);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.IntelligentVolAssured, session.TherapyMode);
            Assert.Equal(SessionStartConditions.StartPressed, session.StartCondition);
            Assert.Equal(SessionStopConditions.StopButton, session.StopCondition);
            // 3720 s is the connect at 60 s, the disconnect 3600 s after it and the end 60 s after
            // that, each offset counting from the previous event.
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            // P gives 50 for FCV 1 and 40 for FCV 2, and both decode back to the text "5".
            Assert.Equal("5", session.Prescription["MinEPAPPressureSetting"]);
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.Min_EPAP && e.Value == 5f);
            // 590 s is the apnea record's 600 s minus its trailing 10 s, so the event is placed
            // where it began.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.OAApnea && e.EventRelativeTime == TimeSpan.FromSeconds(590));
            Assert.True(session.HasPeriodicData);
            // The waveform declared two channels, so channel set 1 holds two.
            Assert.Equal(2, ptd.ChannelSets[1].Count);
            var summary = Assert.IsType<ASV4Summary>(session.TherapyDeviceSummary);
            // 6 comes from the P(fcv, 6) average EPAP byte after the disconnect; the comparison is
            // to three decimal places.
            Assert.Equal(6f, summary.GetStatistic(MMAPTypes.AverageEPAP), 3);
            // 3 is the Be16(3) obstructive apnea count from the disconnect statistics.
            Assert.Equal(3f, summary.GetStatistic(MMAPTypes.ObstructiveApnea), 3);
            // Session 2 gets its own apnea as well, so each details packet reaches the session
            // with its ID.
            Assert.Contains(ptd.Sessions.Single(s => s.SessionID == 2).EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.OAApnea);
        }

        [Fact]
        public void DetailsPacketSentTwiceForOneSessionIsRefusedWhileTheRestDecode()
        {
            var log = UdfLog.Log(Session(2, 1, Start1), Session(2, 2, Start2), Details(2, 1, Start1), Details(2, 1, Start1), Details(2, 2, Start2));

            // Calls the factory directly, so only the download is produced and not the converted
            // ptd.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(log);

            // Only the repeat is refused, found by session ID 1 and a single InvalidDetailsPacket
            // error, while the first copy is kept.
            var refused = Assert.Single(download.InvalidPackets);
            Assert.Equal(1u, ((UDFSessionPacket)refused).SessionID);
            Assert.Equal(UDFParserErrorType.InvalidDetailsPacket, Assert.Single(refused.Errors).ErrorType);
            Assert.Equal(2, download.Sessions.Count);
            // Each session holds one apnea, not two, so the refused copy added no events to
            // session 1.
            Assert.All(download.Sessions, s => Assert.Single(s.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.OAApnea));
        }

        /// <summary>A pressure byte: tenths of cmH2O for FCV 0 and 1, eighths for FCV 2.</summary>
        private static byte P(byte fcv, double cmH2O)
        {
            // For example, 20 cmH2O is byte 200 for FCV 1 (20 / 0.1) and 160 for FCV 2 (20 /
            // 0.125); Math.Round picks the nearest step before the cast.
            return (byte)Math.Round(cmH2O / (fcv == 2 ? 0.125 : 0.1));
        }

        private static byte[] Session(byte fcv, uint id, DateTime start)
        {
            // The method is shifted into bits 2 and up of the second byte; the same block is used
            // in the begin event and in the connect event.
            var humidification = new byte[] { 0, (byte)((int)HumidificationMethod.Disabled << 2) };
            var payload = UdfLog.Log(
                // Start condition 2 (start pressed); max pressure 20, EPAP 5 to 10, PS 3 to 8;
                // auto backup rate and 2 unused bytes; ramp off; comfort delta start, no change.
                new byte[] { (byte)AutosvComplianceEventCodes.SessionBegin, 2, P(fcv, 20), P(fcv, 5), P(fcv, 10), P(fcv, 3), P(fcv, 8), 1, 0, 0, 0, 0, 0x10 },
                // Humidification, mask resistance, misc, apnea / low MV / disconnect alarms off.
                humidification, new byte[5],
                new[] { (byte)AutosvComplianceEventCodes.PatientConnect }, UdfLog.Be16(60), new[] { P(fcv, 6) }, humidification,
                new[] { (byte)AutosvComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new[] { P(fcv, 6), P(fcv, 12), P(fcv, 9), P(fcv, 15) },
                // 90% EPAP, average EPAP, 90% PS, average PS; two-byte counts with 3 obstructive
                // apneas; leak, % triggered, rate, MV, tidal volume, unintended leak.
                new[] { P(fcv, 7), P(fcv, 6), P(fcv, 5), P(fcv, 4) }, new byte[6], UdfLog.Be16(3), new byte[fcv == 2 ? 10 : 8], new byte[] { 30, 40, 15, 8, 50, 5 },
                new[] { (byte)AutosvComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[] { 1, 22, 1, 45, 3 });
            // Wraps the payload in a super compliance packet for the given session ID stamped at
            // start, the time the event offsets count from.
            return UdfLog.V2Event(AutoSV, fcv, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// An obstructive apnea logged at 600 s that began 10 s before, then a snapshot at 720 s
        /// (IPAP 12, 10 to 15; leak, rate, % triggered, MV, tidal volume, snores, EPAP 6, unintended leak).
        /// </summary>
        private static byte[] Details(byte fcv, uint id, DateTime start)
        {
            // FCV 2 has its own details code table and FCV 0 and 1 share another, so the apnea and
            // snapshot codes are picked per version.
            var apnea = fcv == 2 ? (byte)AutosvFC2SuperComplianceDetailsEventCodes.ObstructiveApnea : (byte)AutosvFC0andFC1SuperComplianceDetailsEventCodes.ObstructiveApnea;
            var snapshot = fcv == 2 ? (byte)AutosvFC2SuperComplianceDetailsEventCodes.CompositeRecord : (byte)AutosvFC0andFC1SuperComplianceDetailsEventCodes.CompositeRecord;
            // The snapshot's 120 s offset adds to the apnea's 600 s, which puts it at 720 s; only
            // the pressure bytes are scaled with P.
            var payload = UdfLog.Log(
                new[] { apnea }, UdfLog.Be16(600), new byte[] { 10 },
                new[] { snapshot }, UdfLog.Be16(120), new[] { P(fcv, 12), P(fcv, 10), P(fcv, 15), (byte)30, (byte)15, (byte)40, (byte)8, (byte)50, (byte)0, P(fcv, 6), (byte)5 });
            return UdfLog.V2Event(AutoSV, fcv, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), payload);
        }
    }
}
