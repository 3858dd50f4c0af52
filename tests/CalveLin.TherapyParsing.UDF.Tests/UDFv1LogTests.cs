/*
 * Builds version 1 UDF logs byte by byte and checks what the parser makes of them: decoded XPAP
 * therapy sessions, modem device and error diagnostics, and packets it must refuse. Record and
 * Timestamp build XPAP records. Xpap1 wraps a record list in an XPAP summary run packet.
 * CpapSession, AutoSession, DeviceLog and ErrorLog are ready-made packets that tests join with
 * UdfLog.Log into one log. A log is decoded either by UdfLog.Decode, which yields the download and
 * the PTD, or by UnifiedDeviceDataFormatFactory(1).Create cast to UDFDownload. Every timestamp is
 * built from Start1 or Start2, so tests can locate a session by its start time.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 1 logs: XPAP family FC0 compliance packets (records of code, length, two-byte
    /// relative time, data) and modem family FC1 device and error logs.
    /// </summary>
    public class UDFv1LogTests
    {
        /// <summary>
        /// Kept as const rather than static readonly because the Theory's InlineData attributes
        /// take them as arguments, and attribute arguments must be compile-time constants.
        /// </summary>
        private const byte Xpap = (byte)FamilyTypes.XpapFamilyFC0;
        private const byte Modem = (byte)FamilyTypes.ModemFamilyFC1;
        /// <summary>
        /// Start2 is one day after Start1, so the two XPAP sessions have distinct start times that
        /// the tests can use to tell them apart.
        /// </summary>
        private static readonly DateTime Start1 = new DateTime(2024, 3, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        [Fact]
        public void Version1LogDecodesTwoXpapSessionsAndTheModemDiagnostics()
        {
            // Four packets: two XPAP sessions, a modem device log with two records, and a modem
            // error log with one record.
            var log = UdfLog.Log(CpapSession(), AutoSession(), DeviceLog(), ErrorLog());

            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            // The three diagnostics are sorted by timestamp because the test does not depend on
            // their decoded order. Device log records come out as DeviceSpecific and error log
            // records as ModemAndSystem.
            Assert.Equal(
                new[] { (DeviceDiagnosticCategory.DeviceSpecific, (ushort)DeviceLogEventCodes.ConnectionLost, Start1.AddHours(2)), (DeviceDiagnosticCategory.DeviceSpecific, (ushort)DeviceLogEventCodes.UnacceptableConnection, Start1.AddHours(3)), (DeviceDiagnosticCategory.ModemAndSystem, (ushort)ErrorLogEventCodes.CanNotLogon, Start1.AddHours(4)) },
                download.DeviceDiagnostics.OrderBy(d => d.Timestamp).Select(d => (d.Category, d.Code, d.Timestamp)));
            // The bytes after the four-byte record time, the failure type 2 followed by 9 8 7 6,
            // are expected to stay together as the diagnostic's data.
            Assert.Equal(new byte[] { 2, 9, 8, 7, 6 }, download.DeviceDiagnostics.Single(d => d.Code == (ushort)DeviceLogEventCodes.UnacceptableConnection).Data);
            Assert.Equal(new byte[] { 3, 4 }, download.DeviceDiagnostics.Single(d => d.Category == DeviceDiagnosticCategory.ModemAndSystem).Data);

            Assert.Equal(2, ptd.Sessions.Count);
            var cpap = ptd.Sessions.Single(s => s.SessionStartTime == Start1);
            // XPAP relative times are deltas from the previous record: 10 + 60 + 3530 puts the
            // stop at 3600 s, which is the expected duration.
            Assert.Equal((TherapyModes.CPAP, TimeSpan.FromSeconds(3600)), (cpap.TherapyMode, cpap.Duration));
            Assert.Equal((SessionStartConditions.ConnectButton, SessionStopConditions.StopWithConnectButton), (cpap.StartCondition, cpap.StopCondition));
            Assert.Contains(cpap.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.Humidifier && e.Value == 3f && e.EventRelativeTime == TimeSpan.FromSeconds(10));
            Assert.Contains(cpap.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.Hypopnea && e.Value == 1f && e.EventRelativeTime == TimeSpan.FromSeconds(40));
            var cpapSummary = Assert.IsType<SleepTrendSummary2>(cpap.TherapyDeviceSummary);
            // CPAP 10 comes from the big-endian value 1000 in hundredths of cmH2O, and the
            // humidifier setting 3 from the Humidifier record at 10 s.
            Assert.Equal((10f, 3u, 1f, 2f, 21f), (cpapSummary.CPAPSetting, cpapSummary.HumidifierSetting, cpapSummary.HypopneaIndex, cpapSummary.NRAHIndex, cpapSummary.MaxLeak));

            var auto = ptd.Sessions.Single(s => s.SessionStartTime == Start2);
            // TherapyMode data 4 together with ComfortType Flex gives AutoAdjustCPAPWithFlex.
            // ErrorTransition data 1 stops with the mode button, whereas data 2 in the CPAP
            // session stops with the connect button.
            Assert.Equal((TherapyModes.AutoAdjustCPAPWithFlex, TimeSpan.FromSeconds(1800), SessionStopConditions.StopWithModeButton), (auto.TherapyMode, auto.Duration, auto.StopCondition));
            Assert.Contains(auto.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.AutoMaxCPAP && e.Value == 15f);
            Assert.Contains(auto.EventLog.OfType<PressureChangeEvent>(), e => e.Value == 8f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            var autoSummary = Assert.IsType<SleepTrendSummary2>(auto.TherapyDeviceSummary);
            // The limits 5 and 15 come from the raw values 500 and 1500 in hundredths.
            Assert.Equal((5f, 15f, TimeSpan.FromSeconds(60)), (autoSummary.MinAPAPSetting, autoSummary.MaxAPAPSetting, autoSummary.SecondsApnea));
        }

        [Fact]
        public void PacketWithWrongBodyChecksumIsInvalidWhileTheOthersDecode()
        {
            // AutoSession builds a new array on each call, so changing it leaves the other packets
            // alone.
            var damaged = AutoSession();
            // Changing one byte is expected to break only the body checksum (BAD_BODY_CRC), which
            // means byte 12 lies inside the checked body.
            damaged[12]++;

            // No error log in this log, so both diagnostics come from DeviceLog.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(UdfLog.Log(CpapSession(), damaged, DeviceLog()));

            var bad = Assert.Single(download.InvalidPackets);
            Assert.Equal(UDFParserErrorType.BAD_BODY_CRC, Assert.Single(bad.Errors).ErrorType);
            // Only the undamaged CPAP session at Start1 remains.
            Assert.Equal(Start1, Assert.Single(download.Sessions).SessionStartTime);
            Assert.Equal(2, download.DeviceDiagnostics.Count);
        }

        [Fact]
        public void TherapyModeChangeSplitsTheSessionIntoASplitNightSession()
        {
            // Mode 0 (CPAP) at 0 s, then mode 4 at 600 s, then the stop 1200 s later at 1800 s.
            // The change at 600 s should open a second, split-night session that lasts 1800 − 600
            // = 1200 s.
            var payload = UdfLog.Log(
                Timestamp(Start1),
                Record(EventCodes.StateTransition, 0, 3),
                Record(EventCodes.TherapyMode, 0, 0),
                Record(EventCodes.TherapyMode, 600, 4),
                Record(EventCodes.ErrorTransition, 1200, 2));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(Xpap1(Start1, payload));

            var second = download.Sessions.Single(s => s.SessionStartTime == Start1.AddSeconds(600));
            Assert.Equal((TherapyModes.AutoAdjustCPAP, SessionStartConditions.SplitNight, TimeSpan.FromSeconds(1200)), (second.TherapyMode, second.StartCondition, second.Duration));
            Assert.Equal(TherapyModes.CPAP, download.Sessions.Single(s => s.SessionStartTime == Start1).TherapyMode);
        }

        [Fact]
        public void TherapyModeChangeAsTheLastRecordLeavesAnEmptySplitNightSession()
        {
            // With no record after the mode change, the split-night session still appears, without
            // error, and has no events.
            var payload = UdfLog.Log(
                Timestamp(Start1),
                Record(EventCodes.StateTransition, 0, 3),
                Record(EventCodes.TherapyMode, 0, 0),
                Record(EventCodes.TherapyMode, 600, 4));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(Xpap1(Start1, payload));

            Assert.Empty(download.InvalidPackets);
            var second = download.Sessions.Single(s => s.SessionStartTime == Start1.AddSeconds(600));
            Assert.Empty(second.EventLog);
            Assert.Equal(TherapyModes.AutoAdjustCPAP, second.TherapyMode);
        }

        [Fact]
        public void ConnectionStillOpenAtTheEndCountsUpToTheLastRecord()
        {
            // Connected from 600 s with no stop record; the last record is at 4200 s, so one hour.
            var payload = UdfLog.Log(
                Timestamp(Start1),
                Record(EventCodes.StateTransition, 600, 3),
                Record(EventCodes.TherapyMode, 0, 0),
                Record(EventCodes.Cpap, 0, UdfLog.Be16(1000)),
                Record(EventCodes.ComplianceToggle, 60, 0x04, 0x12, 0xC4),
                Record(EventCodes.Humidifier, 3540, 3));

            // The session starts at 600 s, so a hypopnea index of 1 for the single hypopnea holds
            // only if the connected time counted is 4200 − 600 = 3600 s.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(Xpap1(Start1, payload));

            var summary = Assert.IsType<SleepTrendSummary2>(Assert.Single(download.Sessions).TherapyDeviceSummary);
            Assert.Equal(1f, summary.HypopneaIndex, 3);
        }

        [Fact]
        public void LegacyPressureAssistRecordsAreSkippedWithTheirValue()
        {
            // Each legacy record carries one data byte. Duration 1200 and the connect-button stop
            // show that the records that follow still line up after those bytes are skipped.
            var payload = UdfLog.Log(
                Timestamp(Start1),
                Record(EventCodes.StateTransition, 0, 3),
                Record(EventCodes.TherapyMode, 0, 0),
                Record(EventCodes.VpapStPressureAssistMaxLegacy, 0, 9),
                Record(EventCodes.VpapStPressureAssistMinLegacy, 0, 5),
                Record(EventCodes.ErrorTransition, 1200, 2));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(Xpap1(Start1, payload));

            Assert.Empty(download.InvalidPackets);
            var session = Assert.Single(download.Sessions);
            Assert.Equal((SessionStopConditions.StopWithConnectButton, TimeSpan.FromSeconds(1200)), (session.StopCondition, session.Duration));
        }

        /// <summary>
        /// Cases: an XPAP packet under the ComplianceLog ID, an XPAP summary run that does not open
        /// with InternalTimestamp, a modem packet under the SummaryRun ID, and a modem device log
        /// with event code 9.
        /// </summary>
        [Theory]
        [InlineData(Xpap, SessionPacketLogs.ComplianceLog, (byte)EventCodes.InternalTimestamp, UDFParserErrorType.UnknownPacketLogId)]
        [InlineData(Xpap, SessionPacketLogs.SummaryRun, (byte)EventCodes.StateTransition, UDFParserErrorType.FirstV1EventNotExpectedType)]
        [InlineData(Modem, SessionPacketLogs.SummaryRun, (byte)DeviceLogEventCodes.MachineOn, UDFParserErrorType.UnknownLogId)]
        [InlineData(Modem, SessionPacketLogs.DeviceLog, 9, UDFParserErrorType.UnknownUdfModemDeviceEvent)]
        public void PacketThatCannotBeParsedIsInvalidWithItsReason(byte family, SessionPacketLogs logId, byte firstCode, UDFParserErrorType error)
        {
            // Every case shares one payload; only the family, log ID and first code change, so
            // each expected error comes from that one difference.
            var payload = UdfLog.Log(new byte[] { firstCode, 8, 0, 0 }, UdfLog.Be32(UdfLog.Time(Start2)), Record(EventCodes.StateTransition, 0, 3));
            // The valid CPAP session goes first, so the single remaining session shows that the
            // refused packet does not stop the decode.
            var log = UdfLog.Log(CpapSession(), UdfLog.V1Event(family, 0, (byte)logId, 2, UdfLog.Time(Start2), payload));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(1).Create(log);

            Assert.Equal(error, Assert.Single(Assert.Single(download.InvalidPackets).Errors).ErrorType);
            Assert.Single(download.Sessions);
        }

        /// <summary>
        /// CPAP 10 cmH2O from the connect, humidifier 3 at 10 s, autodata at 70 s (2 obstructive
        /// apneas, 1 hypopnea, leak 18 L/min), stop with the connect button at 3600 s.
        /// </summary>
        internal static byte[] CpapSession()
        {
            // Times are deltas: Humidifier at 10 s, ComplianceToggle at 10 + 60 = 70 s, stop at 70
            // + 3530 = 3600 s.
            return Xpap1(Start1, UdfLog.Log(
                Timestamp(Start1),
                Record(EventCodes.StateTransition, 0, 3),
                Record(EventCodes.TherapyMode, 0, 0),
                Record(EventCodes.Cpap, 0, UdfLog.Be16(1000)),
                Record(EventCodes.Humidifier, 10, 3),
                Record(EventCodes.ComplianceToggle, 60, 0x04, 0x12, 0xC4),
                Record(EventCodes.ErrorTransition, 3530, 2)));
        }

        /// <summary>
        /// Auto CPAP with Flex, limits 5 and 15 cmH2O, autodata at 60 s (pressure 8 cmH2O), 60 s of
        /// apnea, stop with the mode button at 1800 s.
        /// </summary>
        internal static byte[] AutoSession()
        {
            // Every record before ComplianceToggle is at 0 s; the toggle is at 60 s and the stop
            // at 60 + 1740 = 1800 s.
            return Xpap1(Start2, UdfLog.Log(
                Timestamp(Start2),
                Record(EventCodes.StateTransition, 0, 3),
                Record(EventCodes.TherapyMode, 0, 4),
                Record(EventCodes.ComfortType, 0, (byte)ComfortType.Flex),
                Record(EventCodes.MinAutoCpap, 0, UdfLog.Be16(500)),
                Record(EventCodes.MaxAutoCpap, 0, UdfLog.Be16(1500)),
                Record(EventCodes.ComplianceToggle, 60, 0x88),
                Record(EventCodes.ApneaTimeOverThreshold, 0, 10, 0, 0),
                Record(EventCodes.ErrorTransition, 1740, 1)));
        }

        /// <summary>Connection lost at 2 h; unacceptable connection (type 2, data 9 8 7 6) at 3 h.</summary>
        internal static byte[] DeviceLog()
        {
            // Modem records carry an absolute four-byte time after the code and a zero byte. This
            // differs from XPAP records, whose time is two bytes relative to the previous record.
            return UdfLog.V1Event(Modem, 0, (byte)SessionPacketLogs.DeviceLog, 0, UdfLog.Time(Start1), UdfLog.Log(
                new byte[] { (byte)DeviceLogEventCodes.ConnectionLost, 0 }, UdfLog.Be32(UdfLog.Time(Start1.AddHours(2))),
                new byte[] { (byte)DeviceLogEventCodes.UnacceptableConnection, 0 }, UdfLog.Be32(UdfLog.Time(Start1.AddHours(3))), new byte[] { 2, 9, 8, 7, 6 }));
        }

        /// <summary>Can not log on (failure type 3, additional info 4) at 4 h.</summary>
        private static byte[] ErrorLog()
        {
            // Failure type 3 and additional info 4 follow the record time as data.
            return UdfLog.V1Event(Modem, 0, (byte)SessionPacketLogs.ErrorLog, 0, UdfLog.Time(Start1), UdfLog.Log(
                new byte[] { (byte)ErrorLogEventCodes.CanNotLogon, 0 }, UdfLog.Be32(UdfLog.Time(Start1.AddHours(4))), new byte[] { 3, 4 }));
        }

        private static byte[] Xpap1(DateTime start, byte[] payload)
        {
            // All XPAP packets built here use the SummaryRun log ID; the Theory shows that
            // ComplianceLog is refused.
            return UdfLog.V1Event(Xpap, 0, (byte)SessionPacketLogs.SummaryRun, 1, UdfLog.Time(start), payload);
        }

        internal static byte[] Timestamp(DateTime time)
        {
            // An absolute four-byte time packed into an InternalTimestamp record. Summary runs
            // must open with it, or they fail with FirstV1EventNotExpectedType.
            return Record(EventCodes.InternalTimestamp, 0, UdfLog.Be32(UdfLog.Time(time)));
        }

        /// <summary>One XPAP record: code, length (with the 4 header bytes), relative time, data.</summary>
        internal static byte[] Record(EventCodes code, int relativeSeconds, params byte[] data)
        {
            // Example: a Cpap record with a two-byte value has length 4 + 2 = 6; the three-byte
            // ComplianceToggle has length 7.
            return UdfLog.Log(new[] { (byte)code, (byte)(4 + data.Length) }, UdfLog.Be16(relativeSeconds), data);
        }
    }
}
