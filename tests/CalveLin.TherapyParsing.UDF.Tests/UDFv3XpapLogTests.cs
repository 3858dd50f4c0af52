/*
 * Exercises decoding of version 3 XPAP logs with content version 6: super compliance and details
 * packets per session, error and device diagnostic logs, and a performance check config response.
 * Most tests call UnifiedDeviceDataFormatFactory(3).Create and read the UDFDownload directly. The
 * first test goes through UdfLog.Decode, which also runs Convert into PatientTherapyDeviceData.
 * Failure tests corrupt or trim one packet and check that it alone lands in InvalidPackets with a
 * single error while the other packets decode. Session and Start1 are internal because the sensor
 * tests reuse them as the session their packets attach to.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;
using STE = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.XpapFC6SuperComplianceEventCodes;
using SCD = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.XpapFC6SuperComplianceDetailsEventCodes;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 3 XPAP logs (FCV 6). Each session is a super compliance packet (begin, a CPAP
    /// prescription, connect at 60 s with the heated tube on, disconnect an hour later, its
    /// non-pressure statistics, end) and a details packet read through the bit-argument parser
    /// (a pressure point, a clear airway apnea, leak and snore counts).
    /// </summary>
    public class UDFv3XpapLogTests
    {
        internal const byte Xpap = (byte)FamilyTypes.XPAPFamily;
        /// <summary>
        /// Every packet time is built from this through UdfLog.Time, and decoded times are compared
        /// against offsets from it.
        /// </summary>
        internal static readonly DateTime Start1 = new DateTime(2024, 5, 1, 22, 0, 0);
        /// <summary>
        /// One day later, so session 2, which lasts 3720 s, cannot overlap session 1.
        /// </summary>
        private static readonly DateTime Start2 = Start1.AddDays(1);

        [Fact]
        public void XpapLogDecodesSessionsWithDetailsPrescriptionSummariesDiagnosticsAndConfigValues()
        {
            // Session 2 is auto CPAP (mode 1) with statistics 60, 140, 120, 95 in tenths: minimum
            // 6.0, maximum 14.0, 90% 12.0 and average 9.5 cmH2O. The config response has status 0
            // and a payload of the performance check ID followed by entries of code, length and
            // data: code 5 with the two bytes 0x01 0x02, then code 7 with none.
            var log = UdfLog.Log(
                Session(1, Start1),
                Details(1, Start1),
                Session(2, Start2, 1, 60, 140, 120, 95),
                Details(2, Start2),
                DiagnosticLog(SessionPacketLogs.UdfLogTypeErrors, 0x0123, Start1.AddMinutes(30), 0xAB, 0xCD),
                DiagnosticLog(SessionPacketLogs.UdfLogTypeDevice, 0x0042, Start2),
                UdfLog.GetConfigResponse(3, Xpap, 6, 0, (byte)XpapFC6ConfigurationParameters.PerformanceCheck, 5, 2, 0x01, 0x02, 7, 0));
            // Decode takes the major version from the log's first byte, which is 3 here.
            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            // The error log entry maps to the Alarm category and the device log entry maps to
            // DebugLog.
            var error = Assert.Single(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.Alarm);
            Assert.Equal(0x0123, error.Code);
            Assert.Equal(Start1.AddMinutes(30), error.Timestamp);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, error.Data);
            Assert.Equal(0x0042, Assert.Single(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.DebugLog).Code);
            var codes = Assert.IsType<UDFvNPerformanceCheckPayload>(Assert.Single(download.ConfigPayloads)).PerformanceCodes;
            Assert.Equal(new byte[] { 5, 7 }, codes.Select(c => c.CodeNumber));
            Assert.Equal(new byte[] { 1, 2 }, codes[0].Data);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.CPAP, session.TherapyMode);
            Assert.Equal(SessionStartConditions.NormalPowerOn, session.StartCondition);
            Assert.Equal(SessionStopConditions.ManualTermination, session.StopCondition);
            // Time offsets in the super compliance payload chain from one event to the next:
            // connect at 60 s, disconnect 3600 s later at 3660 s, and end 60 s after that at 3720
            // s.
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            Assert.Equal("10", session.Prescription["CPAPSetting"]);
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.SettingChange_CPAPPressure && e.Value == 10f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            // The details packet puts the apnea 480 s after the 120 s pressure point, at 600 s,
            // and its duration byte 100 reads as 10.0 s. The relative time of 590 s is that end
            // minus the duration.
            Assert.Contains(session.EventLog.OfType<DurationBasedTherapyEvent>(), e => e.Type == DurationBasedTherapyEventType.ClearAirway && e.EventRelativeTime == TimeSpan.FromSeconds(590) && e.Duration == TimeSpan.FromSeconds(10));
            // The snore count is expected at the 60 s connect, not after the 600 s apnea entry
            // that precedes it in the details payload.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.Snore && e.Value == 2f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            var summary = Assert.IsType<NirvanaSeriesSummary>(session.TherapyDeviceSummary);
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.CPAPLevel), 3);
            // Four obstructive apneas over exactly one connected hour (60 s to 3660 s) give 4,
            // whether the value is read as a count or as a per-hour index.
            Assert.Equal(4f, summary.GetStatistic(MMAPTypes.AHIObstructedAirwayApnea), 3);
            // Average2 is the average leak, 30, taken from the bytes 40, 30, 50 that close the
            // non-pressure statistics.
            Assert.Equal(30f, summary.GetStatistic(MMAPTypes.Average2), 3);
            // The heated tube setting 3 is packed into the two setting bytes of the connect entry.
            Assert.Equal(3f, summary.GetStatistic(MMAPTypes.AverageHumidificationHeatedTubeSetting), 3);
            var auto = ptd.Sessions.Single(s => s.SessionID == 2);
            Assert.Equal(TherapyModes.AutoCPAP, auto.TherapyMode);
            Assert.Contains(auto.EventLog.OfType<DurationBasedTherapyEvent>(), e => e.Type == DurationBasedTherapyEventType.ClearAirway);
            var autoSummary = Assert.IsType<NirvanaSeriesSummary>(auto.TherapyDeviceSummary);
            Assert.Equal(12f, autoSummary.GetStatistic(MMAPTypes.Ninetieth), 3);
            Assert.Equal(9.5f, autoSummary.GetStatistic(MMAPTypes.Average), 3);
        }

        [Fact]
        public void CpapPressurePointsGiveTheTimeWeightedMepap()
        {
            // 10 cmH2O at 120 s, 12 at 720 s and 11 at 1320 s: (10 x 600 + 12 x 600) / 1200 = 11.
            var dictionary = new (byte, byte)[] { ((byte)SCD.CpapPressure, 3) };
            // Each point's two-byte value is an offset from the previous point: 120, then 120 +
            // 600 = 720, then 720 + 600 = 1320. Pressure bytes are tenths, so 100, 120 and 110 are
            // 10, 12 and 11. The last point has no following span and so carries no weight.
            var payload = UdfLog.Log(
                new[] { (byte)SCD.CpapPressure }, UdfLog.Be16(120), new byte[] { 100 },
                new[] { (byte)SCD.CpapPressure }, UdfLog.Be16(600), new byte[] { 120 },
                new[] { (byte)SCD.CpapPressure }, UdfLog.Be16(600), new byte[] { 110 });
            // The dictionary gives CpapPressure a size of 3, counting two offset bytes and one
            // pressure byte but not the ID byte.
            var details = UdfLog.V3Event(Xpap, 6, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, 1, UdfLog.Time(Start1), dictionary, payload);

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(Session(1, Start1), details));

            Assert.Empty(download.InvalidPackets);
            // MEPAP is read from the decoded session without calling Convert.
            Assert.Equal(11f, download.FindSession(1).TherapyDeviceSummary.GetStatistic(MMAPTypes.MEPAP), 3);
        }

        [Fact]
        public void AutoCpapSessionWithoutPressureStatisticsAfterItsLastDisconnectIsInvalidWhileTheOtherDecodes()
        {
            // Session 2 is auto CPAP but gets no statistics bytes. Its payload therefore lacks the
            // auto CPAP statistics event that its dictionary still declares, while session 1 in
            // CPAP mode needs none.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(Session(1, Start1), Session(2, Start2, 1)));

            var error = Assert.Single(Assert.Single(download.InvalidPackets).Errors);
            Assert.Equal(UDFParserErrorType.MalformedCompliancePacket, error.ErrorType);
            Assert.Contains("Connection Statistics Error", error.Message);
            // The rejected super compliance packet yields no session, so only session 1 remains.
            Assert.Equal(1u, Assert.Single(download.Sessions).SessionID);
        }

        [Fact]
        public void PacketWithWrongPayloadCrcIsInvalidWhileTheRestDecode()
        {
            var broken = Details(2, Start2);
            // The last byte of a version 3 packet is the low byte of the payload CRC-32, so
            // raising it makes the recorded CRC differ from the computed one. A byte overflow
            // wraps 255 to 0, which is still a mismatch.
            broken[broken.Length - 1]++;

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(Session(1, Start1), Details(1, Start1), Session(2, Start2), broken));

            var invalid = Assert.Single(download.InvalidPackets);
            Assert.Equal(UDFParserErrorType.RecordedComputedCRC32Mismatch, Assert.Single(invalid.Errors).ErrorType);
            // Session 2 still exists from its super compliance packet, but it lacks the clear
            // airway apnea that only its dropped details packet carried.
            Assert.Equal(2, download.Sessions.Count);
            Assert.Contains(download.FindSession(1).EventLog, e => e is DurationBasedTherapyEvent);
            Assert.DoesNotContain(download.FindSession(2).EventLog, e => e is DurationBasedTherapyEvent);
        }

        [Fact]
        public void WaveformPacketFillsTheSessionFlowAndPressureChannels()
        {
            // Two one-second records: two signed flow samples (channel code 0), one pressure sample (code 1).
            var waveform = UdfLog.Periodic(3, Xpap, 6, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, 1, UdfLog.Time(Start1.AddSeconds(120)), 2, 1, new (byte, int, byte)[] { (0, 2, 8), (1, 1, 8) }, 0, 0xFE, 5, 100, 3, 4, 101);

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(Session(1, Start1), waveform));

            Assert.Empty(download.InvalidPackets);
            // Flow bytes are read as signed, so 0xFE becomes -2.
            Assert.Equal(new[] { -2, 5, 3, 4 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.Flow).WaveLets.Values).Samples);
            Assert.Equal(new[] { 100, 101 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.Pressure).WaveLets.Values).Samples);
        }

        /// <summary>
        /// Super compliance packet: begin (normal power on); prescription in the given mode (0
        /// CPAP, 1 auto CPAP), no variant, 10 cmH2O; connect at 60 s (heated tube 3, humidity 2);
        /// disconnect at 3660 s; the auto CPAP pressure statistics when given (minimum, maximum,
        /// 90% and average pressure in 0.1 cmH2O); non-pressure statistics (4 obstructive apneas,
        /// 2 hypopneas, leak 90% 40 / average 30 / max 50); end at 3720 s (manual termination,
        /// 22 C, 45% humidity).
        /// </summary>
        internal static byte[] Session(uint id, DateTime start, byte mode = 0, params byte[] autoCpapStatistics)
        {
            // The prescription's dictionary entry takes its size from this array's length, 9.
            var prescription = new byte[] { 0, 1, mode, 1, 1, 0, 10, 1, 100 };
            // The non-pressure statistics are 27 bytes: a zero word, 4 obstructive apneas, 12 zero
            // bytes, 2 hypopneas, 6 zero bytes, and then leak 90% 40, average 30 and maximum 50.
            var statistics = UdfLog.Log(UdfLog.Be16(0), UdfLog.Be16(4), new byte[12], UdfLog.Be16(2), new byte[6], new byte[] { 40, 30, 50 });
            // Sizes count the bytes after each event's ID. The connect's 4 are a two-byte offset
            // and two setting bytes, the disconnect's 2 are its offset alone, and the end's 9 are
            // an offset and seven bytes. The auto CPAP entry stays in the dictionary even when its
            // event is left out of the payload.
            var dictionary = new (byte, byte)[] { ((byte)STE.SessionBegin, 1), ((byte)STE.Prescription, (byte)prescription.Length), ((byte)STE.SessionEnd, 9), ((byte)STE.PatientConnect, 4), ((byte)STE.PatientDisconnect, 2), ((byte)STE.ConnectionStatisticsNonPressures, (byte)statistics.Length), ((byte)STE.ConnectionStatisticsAutoCpap, 4) };
            // Events follow the order begin, prescription, connect, disconnect, optional auto CPAP
            // statistics, non-pressure statistics, end. When no statistics are given, the auto
            // CPAP piece is the empty array itself, so it adds no bytes.
            var payload = UdfLog.Log(
                new byte[] { (byte)STE.SessionBegin, 0, (byte)STE.Prescription }, prescription,
                new[] { (byte)STE.PatientConnect }, UdfLog.Be16(60), new byte[] { 0x40, 0x68 },
                new[] { (byte)STE.PatientDisconnect }, UdfLog.Be16(3600),
                autoCpapStatistics.Length == 0 ? autoCpapStatistics : UdfLog.Log(new[] { (byte)STE.ConnectionStatisticsAutoCpap }, autoCpapStatistics),
                new[] { (byte)STE.ConnectionStatisticsNonPressures }, statistics,
                new[] { (byte)STE.SessionEnd }, UdfLog.Be16(60), new byte[] { 6, 22, 1, 45, 3, 0, 0 });
            // Each session's packet carries its own ID and start time in the header, and the
            // details packet for the same ID must match them.
            return UdfLog.V3Event(Xpap, 6, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>
        /// Details packet: CPAP 10 at 120 s, a 10 s clear airway apnea ending at 600 s, then leak
        /// 30, 2 severe snores and pressure 10 for the observation from the connect.
        /// </summary>
        private static byte[] Details(uint id, DateTime start)
        {
            // The sizes 3, 3 and 5 are a two-byte offset plus one, one and three data bytes.
            var dictionary = new (byte, byte)[] { ((byte)SCD.CpapPressure, 3), ((byte)SCD.ClearAirwayEvent, 3), ((byte)SCD.AverageLeakAndSnoreCounts, 5) };
            // Offsets chain from one entry to the next: the pressure point at 120 s, then the
            // apnea ending 480 s later at 600 s. The leak and snore entry carries leak 30, 2
            // snores and a pressure of 100 tenths.
            var payload = UdfLog.Log(
                new[] { (byte)SCD.CpapPressure }, UdfLog.Be16(120), new byte[] { 100 },
                new[] { (byte)SCD.ClearAirwayEvent }, UdfLog.Be16(480), new byte[] { 100 },
                new[] { (byte)SCD.AverageLeakAndSnoreCounts }, UdfLog.Be16(60), new byte[] { 30, 2, 100 });
            return UdfLog.V3Event(Xpap, 6, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>An error or device log packet with one format 0 entry: code, time, extra bytes.</summary>
        internal static byte[] DiagnosticLog(SessionPacketLogs logId, int code, DateTime time, params byte[] data)
        {
            return DiagnosticLog(Xpap, 6, logId, code, time, data);
        }

        /// <summary>The same diagnostic log packet for the given family and content version.</summary>
        internal static byte[] DiagnosticLog(byte family, byte fcv, SessionPacketLogs logId, int code, DateTime time, params byte[] data)
        {
            // Each entry is a two-byte code, a four-byte time stamp and then the extra bytes, so
            // its length grows with the data.
            var entry = UdfLog.Log(UdfLog.Be16(code), UdfLog.Be32(UdfLog.Time(time)), data);
            // The dictionary has one kind, ID 0, sized to the entry, and the payload puts that ID
            // 0 before the entry. The packet's session ID is 0 and its header time equals the
            // entry's time stamp.
            return UdfLog.V3Event(family, fcv, (byte)logId, 0, UdfLog.Time(time), new (byte, byte)[] { (0, (byte)entry.Length) }, UdfLog.Log(new byte[] { 0 }, entry));
        }
    }
}
