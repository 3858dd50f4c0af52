/*
 * Builds version 3 ventilator and AutoSV logs byte by byte with the UdfLog helpers, decodes them,
 * and checks the sessions, their prescriptions, event logs and device summaries, and the
 * download's diagnostics. The session builders write a super compliance payload as a run of
 * one-byte event IDs, each followed by a body whose size the packet's event dictionary declares,
 * so a payload and its dictionary must always change together. Details packets add timed events
 * whose offsets add up from one event to the next. The decoding tests run Create and then Convert.
 * The error theories stop after Create and check that only the broken packet is refused.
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
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 3 ventilator (FCV 6) and AutoSV (FCV 3) logs. Each session is a super compliance
    /// packet (begin, prescription, alarms, connections, each connect 60 s after the event before
    /// it with a heated tube and each disconnect followed by its statistics, end 60 s later) and a
    /// details packet; each log also carries
    /// an error log and a device log.
    /// </summary>
    public class UDFv3VentAndAutoSVLogTests
    {
        /// <summary>
        /// These are constants so they can be passed to InlineData and compared with the family
        /// argument of the theories.
        /// </summary>
        private const byte Vent = (byte)FamilyTypes.VentilatorFamily;
        private const byte AutoSV = (byte)FamilyTypes.AutoSVFamily;
        /// <summary>
        /// The diagnostics timestamps are built and asserted as minutes after this start.
        /// </summary>
        private static readonly DateTime Start1 = new DateTime(2024, 5, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        /// <summary>Connect: 60 s after begin, heated tube at setting 3 with humidity level 2.</summary>
        private static readonly byte[] Connect = UdfLog.Log(UdfLog.Be16(60), new byte[] { 0x40, 0x68 });

        [Fact]
        public void VentilatorLogDecodesSessionsWithDetailsSettingsSummariesAndDiagnostics()
        {
            // There are three sessions but only two details packets. Session 3 has none and must
            // still come out as a session, so the count below is 3.
            var log = UdfLog.Log(
                VentSession(1, Start1, CpapPrescription(0), 6, 80),
                VentDetails(1, Start1),
                VentSession(2, Start2, BiLevelPrescription(), 7, 48, 56, 8, 96, 104),
                VentDetails(2, Start2),
                VentSession(3, Start2.AddDays(1), AvapsPrescription(), 7, 48, 56, 8, 96, 104),
                DiagnosticLogs(Vent, 6));
            // Decode reads the major version from the first byte, which is 3 here because every
            // packet comes from V3Event.
            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            AssertDiagnostics(download);
            Assert.Equal(3, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.CPAP, session.TherapyMode);
            Assert.Equal(SessionStartConditions.DeviceDetect, session.StartCondition);
            Assert.Equal(SessionStopConditions.OnOffSwitch, session.StopCondition);
            // 3720 s is 60 s to the connect, 3600 s of connection and 60 s to the end event.
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            // Pressures are written in eighths, so byte 80 in the prescription gives 10, while the
            // ramp byte 15 is taken as it stands.
            Assert.Equal("10", session.Prescription["CPAP"]);
            Assert.Equal("15", session.Prescription["Ramp Time"]);
            Assert.Equal("30 sec", session.Prescription["ApneaAlarmSetting"]);
            Assert.Equal("15 sec", session.Prescription["PatientDisconnectAlarmSetting"]);
            // The setting change and the pressure point below are both stamped at the connect, 60
            // s into the session.
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.CPAP && e.Value == 10f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            // The apnea was logged at 600 s with a 10 s length, so it is placed at its start, 590
            // s.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ObstructiveApneaAHI && e.EventRelativeTime == TimeSpan.FromSeconds(590));
            // Details offsets accumulate: 600 s, plus 120 s to the snapshot, plus 30 s to the
            // alarm, gives 750 s.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ApneaAlarm && e.EventRelativeTime == TimeSpan.FromSeconds(750));
            Assert.Contains(session.EventLog.OfType<PressurePointEvent>(), e => e.Type == PressurePointEventType.CPAP && e.Pressure == 10f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            var summary = Assert.IsType<DreamstationVentSeriesSummary>(session.TherapyDeviceSummary);
            // RxCPAP comes from the prescription, and AverageCpap from pressure statistic 6 with
            // raw byte 80.
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.RxCPAP), 3);
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.AverageCpap), 3);
            // Two apneas over the single 3600 s connection give 2.
            Assert.Equal(2f, summary.GetStatistic(MMAPTypes.LongObstructiveAirwayApneaIndex), 3);
            // The 25 is the first byte after the twelve zero bytes of the non-pressure block.
            Assert.Equal(25f, summary.GetStatistic(MMAPTypes.LeakAverage), 3);
            Assert.Equal(35f, summary.GetStatistic(MMAPTypes.AverageTiTot), 3);
            // The whole 3600 s connection counts because the shared Connect bytes report a heated
            // tube.
            Assert.Equal(TimeSpan.FromSeconds(3600), summary.GetStatistic(TimeAtTypes.Heated_Tube));
            var biLevel = ptd.Sessions.Single(s => s.SessionID == 2);
            Assert.Equal(TherapyModes.BiLevelST, biLevel.TherapyMode);
            Assert.Equal("12", biLevel.Prescription["IPAP"]);
            Assert.Contains(biLevel.EventLog.OfType<PressurePointEvent>(), e => e.Type == PressurePointEventType.IPAP && e.Pressure == 12f);
            var biLevelSummary = Assert.IsType<DreamstationVentSeriesSummary>(biLevel.TherapyDeviceSummary);
            // Statistic 7 carries 48 and 56, and statistic 8 carries 96 and 104. The averages
            // checked are their first bytes in eighths: 48 gives 6 and 96 gives 12.
            Assert.Equal(6f, biLevelSummary.GetStatistic(MMAPTypes.AverageEmap), 3);
            Assert.Equal(12f, biLevelSummary.GetStatistic(MMAPTypes.AverageIpap), 3);
            var avaps = ptd.Sessions.Single(s => s.SessionID == 3);
            Assert.Equal(TherapyModes.AVAPS, avaps.TherapyMode);
            Assert.Equal("500", avaps.Prescription["TargetTidalVolume"]);
        }

        [Fact]
        public void AutoSVLogDecodesSessionsWithDetailsSettingsSummariesAndDiagnostics()
        {
            // Session 2 has two connections, so its statistics have to be merged by connection
            // time.
            var log = UdfLog.Log(
                AutoSVSession(1, Start1, 0, AutoSVConnection(3600, 48)),
                AutoSVDetails(1, Start1),
                AutoSVSession(2, Start2, 0, AutoSVConnection(1200, 64), AutoSVConnection(3600, 48)),
                AutoSVDetails(2, Start2),
                DiagnosticLogs(AutoSV, 3));
            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            AssertDiagnostics(download);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.AutoSVSoftPhase, session.TherapyMode);
            Assert.Equal(TherapyModeVariantFlags.OptiStart, session.TherapyModeVariant);
            // The end event bytes match the ventilator's, yet the stop condition differs, so these
            // codes are read per family.
            Assert.Equal(SessionStartConditions.ManualTriggerFromDevice, session.StartCondition);
            Assert.Equal(SessionStopConditions.ManualStopFromDevice, session.StopCondition);
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            Assert.Equal("Opti-Start", session.Prescription["Therapy Mode Variant"]);
            // Byte 40 of the prescription gives 5 in eighths.
            Assert.Equal("5", session.Prescription["MinEPAPPressureSetting"]);
            Assert.Equal("Auto", session.Prescription["BackupBreathSetting"]);
            Assert.Equal("20 sec", session.Prescription["ApneaAlarmSetting"]);
            Assert.Equal("60 sec", session.Prescription["PatientDisconnectAlarmSetting"]);
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.MinEPAPSetting && e.Value == 5f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            // The AutoSV details use event ID 5 for this apnea where the ventilator uses 4, and
            // the 590 s start is worked out the same way.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ObstructedAirwayApnea && e.EventRelativeTime == TimeSpan.FromSeconds(590));
            // This is 600 s plus the 50 s offset of event 9.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ExcessiveSnore && e.EventRelativeTime == TimeSpan.FromSeconds(650));
            var summary = Assert.IsType<DreamstationAutoSVSeriesSummary>(session.TherapyDeviceSummary);
            Assert.Equal(5f, summary.GetStatistic(MMAPTypes.Therapy_MinEPAP), 3);
            Assert.Equal(3f, summary.GetStatistic(MMAPTypes.Therapy_ComfortSetting), 3);
            // Four apneas over the 3600 s connection come from the Be16(4) in the non-pressure
            // statistics.
            Assert.Equal(4f, summary.GetStatistic(MMAPTypes.Therapy_Index_OA), 3);
            Assert.Contains(ptd.Sessions.Single(s => s.SessionID == 2).EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ExcessiveSnore);
            var twoConnections = Assert.IsType<DreamstationAutoSVSeriesSummary>(ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary);
            // Average EPAP weighted by connection time: (8 x 1200 s + 6 x 3600 s) / 4800 s.
            Assert.Equal(6.5f, twoConnections.GetStatistic(MMAPTypes.Therapy_Pressure_Avg_AvEPAPP), 3);
            // The heated tube setting 3 comes from the shared Connect bytes.
            Assert.Equal(3f, summary.GetStatistic(MMAPTypes.Settings_Humidifier_HeatedTubeSetting_Avg), 3);
            Assert.Equal(TimeSpan.FromSeconds(3600), summary.GetStatistic(TimeAtTypes.Usage_HumidifierHeatedTubeTotalTime));
        }

        /// <summary>
        /// The same kind of fault is reported under a different error type for each family.
        /// </summary>
        [Theory]
        [InlineData(Vent, UDFParserErrorType.BadTherapyMode)]
        [InlineData(AutoSV, UDFParserErrorType.InvalidTherapyModeRx)]
        public void PrescriptionWithUnknownTherapyModeIsThatPacketsErrorWhileTheRestDecode(byte family, UDFParserErrorType expected)
        {
            // Session 1 carries mode 9 and has no details packet. Session 2 is a valid copy with
            // details, so the test can see that decoding goes on past the refused packet.
            var log = family == Vent
                ? UdfLog.Log(VentSession(1, Start1, CpapPrescription(9), 6, 80), VentSession(2, Start2, CpapPrescription(0), 6, 80), VentDetails(2, Start2))
                : UdfLog.Log(AutoSVSession(1, Start1, 9, AutoSVConnection(3600, 48)), AutoSVSession(2, Start2, 0, AutoSVConnection(3600, 48)), AutoSVDetails(2, Start2));

            // Create alone is enough here, because both the refused packets and the parsed
            // sessions are read from the download without any Convert.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(log);

            var refused = Assert.Single(download.InvalidPackets);
            Assert.Equal(1u, ((UDFSessionPacket)refused).SessionID);
            var error = Assert.Single(refused.Errors);
            Assert.Equal(expected, error.ErrorType);
            // The error carries the offending mode byte.
            Assert.Equal((byte)9, Convert.ToByte(error.Value));
            var session = Assert.Single(download.Sessions.Cast<TherapySession>());
            Assert.Equal(2u, session.SessionID);
            // The event at 590 s shows that session 2's details packet was still matched to it.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.EventRelativeTime == TimeSpan.FromSeconds(590));
        }

        [Theory]
        [InlineData(Vent, UDFParserErrorType.MalformedPrescriptionSettingsOrder)]
        [InlineData(AutoSV, UDFParserErrorType.UnknownMalformedPacketCondition)]
        public void MalformedSuperCompliancePacketIsThatPacketsErrorWhileTheRestDecode(byte family, UDFParserErrorType expected)
        {
            // Ventilator: an AVAPS prescription without its target tidal volume (the last 3 bytes).
            // AutoSV: the statistics straight after the connect (its first 5 bytes), before the disconnect (the next 3).
            var connection = AutoSVConnection(3600, 48);
            // Truncating AvapsPrescription keeps the packet framed, because VentSession sizes the
            // dictionary entry from the array it is given, so only the prescription content is
            // short. The reordered AutoSV connection keeps its total length, so only the order of
            // its events is wrong.
            var log = family == Vent
                ? UdfLog.Log(VentSession(1, Start1, AvapsPrescription()[..^3], 7, 48, 56, 8, 96, 104), VentSession(2, Start2, CpapPrescription(0), 6, 80), VentDetails(2, Start2))
                : UdfLog.Log(AutoSVSession(1, Start1, 0, UdfLog.Log(connection[..5], connection[8..], connection[5..8])), AutoSVSession(2, Start2, 0, connection), AutoSVDetails(2, Start2));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(log);

            var refused = Assert.Single(download.InvalidPackets);
            Assert.Equal(1u, ((UDFSessionPacket)refused).SessionID);
            // Exactly one error is recorded on the refused packet.
            Assert.Equal(expected, Assert.Single(refused.Errors).ErrorType);
            Assert.Equal(2u, Assert.Single(download.Sessions.Cast<TherapySession>()).SessionID);
        }

        [Fact]
        public void NonPressureStatisticsWithTheUnintendedLeakButNoPeriodicBreathingEndAtTheirSize()
        {
            // Passing two byte arrays selects the five-argument overload. The lone byte 5 follows
            // the usual non-pressure fields and raises that dictionary size from 21 to 22.
            var (download, ptd) = UdfLog.Decode(UdfLog.Log(VentSession(1, Start1, CpapPrescription(0), new byte[] { 6, 80 }, new byte[] { 5 }), VentDetails(1, Start1)));

            Assert.Empty(download.InvalidPackets);
            var summary = Assert.IsType<DreamstationVentSeriesSummary>(Assert.Single(ptd.Sessions).TherapyDeviceSummary);
            // The appended byte is read as the unintended leak average.
            Assert.Equal(5f, summary.GetStatistic(MMAPTypes.UnintendedLeakAverage), 3);
        }

        /// <summary>CPAP 10 (mode attribute C-Flex+, no automated airway management), ramp 15 min.</summary>
        private static byte[] CpapPrescription(byte mode)
        {
            // The mode byte sits at index 2, which the theories vary, and 80 at index 11 is CPAP
            // 10 in eighths.
            return new byte[] { 0, 1, mode, 1, 1, (byte)VentFC6ComfortTypeCodes.CFlexPlus, 2, 1, 0, 3, 1, 80, 44, 1, 15 };
        }

        /// <summary>Bi-level S/T with no mode attribute function: EPAP 6, IPAP 12, automatic backup rate.</summary>
        private static byte[] BiLevelPrescription()
        {
            // Bytes 48 and 96 are EPAP 6 and IPAP 12 in eighths.
            return new byte[] { 0, 1, 1, 1, 1, (byte)VentFC6ComfortTypeCodes.None, 2, 1, 0, 4, 1, 48, 7, 1, 96, 15, 3, 0, 0, 0 };
        }

        /// <summary>AVAPS (code 4) with comfort type AVAPS: EPAP 6, IPAP 10 to 20, target tidal volume 500.</summary>
        private static byte[] AvapsPrescription()
        {
            // The last three bytes hold the target tidal volume that the malformed-packet theory
            // cuts off.
            return new byte[] { 0, 1, 4, 1, 1, (byte)VentFC6ComfortTypeCodes.AVAPS, 2, 1, 0, 4, 1, 48, 8, 1, 80, 9, 1, 160, 14, 1, 50 };
        }

        /// <summary>
        /// Ventilator session: the prescription, apnea alarm 30 s and disconnect alarm 15 s; one
        /// connection of an hour with the given pressure statistics, 2 obstructed airway apneas
        /// and average leak 25.
        /// </summary>
        private static byte[] VentSession(uint id, DateTime start, byte[] prescription, params byte[] pressureStatistics)
        {
            // An empty appended block leaves the non-pressure statistics at their base 21 bytes: 2
            // + 12 + 7.
            return VentSession(id, start, prescription, pressureStatistics, new byte[0]);
        }

        /// <summary>A ventilator session whose non-pressure statistics end with the given fields after b20.</summary>
        private static byte[] VentSession(uint id, DateTime start, byte[] prescription, byte[] pressureStatistics, byte[] appendedStatistics)
        {
            var alarms = new byte[] { 0, 1, 3, 2, 1, 1 };
            // Be16(2) is the obstructed airway apnea count, followed by twelve zero bytes and then
            // the leak average 25 and further fields.
            var nonPressure = UdfLog.Log(UdfLog.Be16(2), new byte[12], new byte[] { 25, 0, 0, 15, 45, 80, 7 }, appendedStatistics);
            // Each section is an event ID byte followed by its body: 0 begin, 1 prescription, 2
            // alarms, 4 connect, 5 disconnect, the pressure statistics (which bring their own
            // IDs), 10 non-pressure statistics and 3 end.
            var payload = UdfLog.Log(
                new byte[] { 0, 0x10 }, new byte[] { 1 }, prescription, new byte[] { 2 }, alarms,
                new byte[] { 4 }, Connect, new byte[] { 5 }, UdfLog.Be16(3600), pressureStatistics, new byte[] { 10 }, nonPressure,
                new byte[] { 3 }, UdfLog.Be16(60), new byte[] { 1, 22, 1, 45, 3 });
            // Every ID in the payload needs an entry here with its exact body size. Entry 4 is the
            // two-byte offset plus two connect bytes, and entry 3 is the offset plus five end
            // bytes. Entries 6, 7 and 8 cover all the pressure statistics the tests pass, even
            // when a session uses only some of them.
            var dictionary = new (byte, byte)[] { (0, 1), (1, (byte)prescription.Length), (2, (byte)alarms.Length), (3, 7), (4, 4), (5, 2), (6, 1), (7, 2), (8, 2), (10, (byte)nonPressure.Length) };
            // This uses family content version 6 for the ventilator.
            return UdfLog.V3Event(Vent, 6, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>
        /// An obstructed airway apnea logged at 600 s that began 10 s before, a two-minute
        /// snapshot at 720 s (CPAP 10, EPAP 6, IPAP 12, leak 30, Ti/Tot 35) and an apnea alarm at 750 s.
        /// </summary>
        private static byte[] VentDetails(uint id, DateTime start)
        {
            // ID 4 is an offset and a one-byte length, ID 2 is an offset and eleven snapshot
            // bytes, and ID 12 is an offset alone.
            var payload = UdfLog.Log(
                new byte[] { 4 }, UdfLog.Be16(600), new byte[] { 10 },
                new byte[] { 2 }, UdfLog.Be16(120), new byte[] { 80, 48, 96, 30, 15, 80, 7, 45, 40, 35, 2 },
                new byte[] { 12 }, UdfLog.Be16(30));
            var dictionary = new (byte, byte)[] { (4, 3), (2, 13), (12, 2) };
            return UdfLog.V3Event(Vent, 6, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>
        /// AutoSV session: Opti-Start, max pressure 15, EPAP 5 to 10, PS 3 to 8, automatic backup
        /// rate, Soft Phase 3, apnea alarm 20 s, disconnect alarm 60 s; then the given connections.
        /// </summary>
        private static byte[] AutoSVSession(uint id, DateTime start, byte mode, params byte[][] connections)
        {
            // The mode is again at index 2, and the theory passes 9 there.
            var prescription = new byte[] { 0, 1, mode, 1, 1, 1, 2, 5, 120, 40, 80, 24, 64, 3, 3, 0, 0, 0, 46, 2, 0x20, 3 };
            var alarms = new byte[] { 0, 1, 2, 1, 1, 0, 2, 1, 2 };
            // The connections go between the alarms and the end event, in the order given.
            var payload = UdfLog.Log(
                new byte[] { 0, 0x01 }, new byte[] { 1 }, prescription, new byte[] { 2 }, alarms, UdfLog.Log(connections),
                new byte[] { 3 }, UdfLog.Be16(60), new byte[] { 1, 22, 1, 45, 3, 0, 0 });
            // The AutoSV end body is two bytes longer than the ventilator's. Its pressure and
            // non-pressure statistics use IDs 8 and 9, with sizes 4 and 30.
            var dictionary = new (byte, byte)[] { (0, 1), (1, (byte)prescription.Length), (2, (byte)alarms.Length), (3, 9), (4, 4), (5, 2), (8, 4), (9, 30) };
            return UdfLog.V3Event(AutoSV, 3, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>
        /// AutoSV connection: connect 60 s after the event before, disconnect the given seconds
        /// later, then its pressure statistics (90% EPAP 7, average EPAP in eighths given raw, 90%
        /// PS 5, average PS 4) and non-pressure statistics (4 obstructed airway apneas, leak 25).
        /// </summary>
        private static byte[] AutoSVConnection(int seconds, byte averageEpap)
        {
            // The block is 2 + 2 + 16 + 10 = 30 bytes, matching entry 9. Be16(4) is the apnea
            // count, and the 25 is the leak average.
            var nonPressure = UdfLog.Log(new byte[2], UdfLog.Be16(4), new byte[16], new byte[] { 40, 25, 60, 0, 0, 15, 45, 80, 7, 5 });
            // Pressure statistic 8 is 56, the raw average EPAP, 40 and 32, which are 7, the given
            // value, 5 and 4 in eighths. The trailing 9 starts the non-pressure block.
            return UdfLog.Log(new byte[] { 4 }, Connect, new byte[] { 5 }, UdfLog.Be16(seconds), new byte[] { 8, 56, averageEpap, 40, 32, 9 }, nonPressure);
        }

        /// <summary>An obstructed airway apnea logged at 600 s that began 10 s before, an excessive snore at 650 s.</summary>
        private static byte[] AutoSVDetails(uint id, DateTime start)
        {
            // ID 5 takes the 600 s offset and the 10 s length. The 9 that follows is the next
            // event ID, whose body is only its offset.
            var payload = UdfLog.Log(new byte[] { 5 }, UdfLog.Be16(600), new byte[] { 10, 9 }, UdfLog.Be16(50));
            var dictionary = new (byte, byte)[] { (5, 3), (9, 2) };
            // This uses family content version 3 for AutoSV.
            return UdfLog.V3Event(AutoSV, 3, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), dictionary, payload);
        }

        /// <summary>
        /// An error log entry (code 0x0123 at 22:30 with one extra byte 0xAB) and a device log
        /// entry (code 0x0456 at 22:05, no extra data).
        /// </summary>
        private static byte[] DiagnosticLogs(byte family, byte fcv)
        {
            // Both entries are built with the caller's family and content version, so they match
            // the device of the log they are added to.
            return UdfLog.Log(
                UDFv3XpapLogTests.DiagnosticLog(family, fcv, SessionPacketLogs.UdfLogTypeErrors, 0x0123, Start1.AddMinutes(30), 0xAB),
                UDFv3XpapLogTests.DiagnosticLog(family, fcv, SessionPacketLogs.UdfLogTypeDevice, 0x0456, Start1.AddMinutes(5)));
        }

        /// <summary>
        /// Error log entries come out as Alarm and device log entries as DebugLog. The debug
        /// entry's empty data is not checked.
        /// </summary>
        private static void AssertDiagnostics(UDFDownload download)
        {
            Assert.Equal(2, download.DeviceDiagnostics.Count);
            var alarm = Assert.Single(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.Alarm);
            Assert.Equal(0x0123, alarm.Code);
            Assert.Equal(Start1.AddMinutes(30), alarm.Timestamp);
            Assert.Equal(new byte[] { 0xAB }, alarm.Data);
            var debug = Assert.Single(download.DeviceDiagnostics, d => d.Category == DeviceDiagnosticCategory.DebugLog);
            Assert.Equal(0x0456, debug.Code);
            Assert.Equal(Start1.AddMinutes(5), debug.Timestamp);
        }
    }
}
