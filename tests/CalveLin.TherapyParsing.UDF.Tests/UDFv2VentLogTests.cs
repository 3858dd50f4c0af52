/*
 * Builds version 2 ventilator logs for FCV 3, 1 and 5 and checks how they decode: sessions,
 * prescriptions, events, and the summaries completed from the details records. Session builds each
 * FCV's super compliance packet. Details wraps YodaRecord, MerlinRecord or OmnilabRecord rows in a
 * periodic packet that starts at the connect time, 60 s into the session. Each test pairs a
 * Session with a Details packet under the same FCV and session ID and decodes through
 * UdfLog.Decode or UnifiedDeviceDataFormatFactory(2). In the error tests, one session is malformed
 * and a second valid session must still decode.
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
    /// Version 2 ventilator logs: Yoda (FCV 3), Merlin (FCV 1) and Omnilab (FCV 5). Each session
    /// is a super compliance packet (begin with the prescription, connect, disconnect, end) and a
    /// super compliance details periodic packet of two 60 s records starting at the connect.
    /// </summary>
    public class UDFv2VentLogTests
    {
        private const byte Vent = (byte)FamilyTypes.VentilatorFamily;
        /// <summary>
        /// Start2 is one day after Start1, so the two sessions in each log never share a start
        /// time.
        /// </summary>
        private static readonly DateTime Start1 = new DateTime(2024, 3, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        [Fact]
        public void YodaLogDecodesSessionsWithPrescriptionEventsAndCompletedSummaries()
        {
            // Error log record: a four-byte time, the two-byte code 0x0102 expected as the
            // diagnostic code, a byte 3, then three ASCII bytes.
            var errorLog = UdfLog.Log(UdfLog.Be32(UdfLog.Time(Start1.AddMinutes(30))), UdfLog.Be16(0x0102), new byte[] { 3 }, new byte[] { (byte)'A', (byte)'B', (byte)'C' });
            // Beside the sessions and the error log, the log holds a set-config request with a
            // Yoda prescription; the test expects it to produce no invalid packet.
            var log = UdfLog.Log(
                Session(3, 1, Start1, 100),
                Details(3, 1, Start1, YodaRecord(95, 20, 2), YodaRecord(105, 30, 0)),
                Session(3, 2, Start2, 120),
                Details(3, 2, Start2, YodaRecord(120, 10, 0), YodaRecord(120, 10, 0)),
                UdfLog.V2Event(Vent, 3, (byte)SessionPacketLogs.UdfLogTypeErrors, 0, UdfLog.Time(Start1), errorLog),
                UdfLog.SetConfigRequest(2, Vent, 3, UdfLog.Log(new byte[] { (byte)VentFC0ConfigurationParameters.Prescription }, YodaRx(100, new byte[2]))));

            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            var diagnostic = Assert.Single(download.DeviceDiagnostics);
            Assert.Equal((ushort)0x0102, diagnostic.Code);
            Assert.Equal(DeviceDiagnosticCategory.VentilatorError, diagnostic.Category);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.CPAP, session.TherapyMode);
            // Duration runs to the SessionEnd time of 3720 s, not to the disconnect at 3660 s,
            // which instead becomes the Mask_Off event.
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            // The prescription pressure 100 is in tenths, which gives "10".
            Assert.Equal("10", session.Prescription["CPAPPressure"]);
            Assert.Equal(10f, session.EventLog.OfType<SettingsChangeEvent>().Single(e => e.Type == SettingsChangeEventType.CPAP).Value);
            Assert.Contains(session.EventLog.OfType<StateChangeEvent>(), e => e.Type == StateChangeEventType.Mask_Off && e.EventRelativeTime == TimeSpan.FromSeconds(3660));
            var summary = Assert.IsType<YodaSummary>(session.TherapyDeviceSummary);
            // The pressure average 10 is the mean of 9.5 and 10.5 (raw 95 and 105 tenths), and the
            // leak average 25 is the mean of 20 and 30.
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.PressureAverage), 3);
            Assert.Equal(25f, summary.GetStatistic(MMAPTypes.TotalLeakAverage), 3);
            // Two hypopneas over the connected time of 3660 − 60 = 3600 s give an index of 2 per
            // hour.
            Assert.Equal(2f, summary.GetStatistic(MMAPTypes.HypopneaIndex), 3);
            // Session 2's records both hold 120 tenths, so its average is 12.
            Assert.Equal(12f, ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary.GetStatistic(MMAPTypes.PressureAverage), 3);
        }

        [Fact]
        public void MerlinLogDecodesSessionsWithPrescriptionEventsAndCompletedSummaries()
        {
            var log = UdfLog.Log(
                Session(1, 1, Start1, 1000),
                Details(1, 1, Start1, MerlinRecord(950, 600), MerlinRecord(1050, 700)),
                Session(1, 2, Start2, 1200),
                Details(1, 2, Start2, MerlinRecord(1200, 100), MerlinRecord(1200, 100)));

            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.SinglePressureContinuousPositiveAirwayPressure, session.TherapyMode);
            // Merlin pressures are in hundredths: 1000 gives "10".
            Assert.Equal("10", session.Prescription["CPAPPressure"]);
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.Hypopnea && e.EventRelativeTime == TimeSpan.FromSeconds(600));
            var summary = Assert.IsType<MerlinSummary>(session.TherapyDeviceSummary);
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.CPAP), 3);
            // Total leak 65 is the mean of 60 and 70 (raw 600 and 700 tenths).
            Assert.Equal(65f, summary.GetStatistic(MMAPTypes.TotalLeak), 3);
            // FCV 1 reports no unintentional leak: it is the total leak less the mask's intended leak.
            Assert.InRange(summary.GetStatistic(MMAPTypes.Mean_UnintentionalLeak), 1f, 64f);
            // One hypopnea event, at 600 s, over the connected hour.
            Assert.Equal(1f, summary.GetStatistic(MMAPTypes.Hypopnea_Index), 3);
            // Both records of session 2 hold 1200 hundredths, which gives 12.
            Assert.Equal(12f, ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary.GetStatistic(MMAPTypes.CPAP), 3);
        }

        [Fact]
        public void OmnilabLogDecodesSessionsWithPrescriptionEventsAndCompletedSummaries()
        {
            var log = UdfLog.Log(
                Session(5, 1, Start1, 1000),
                Details(5, 1, Start1, OmnilabRecord(950, 200, 40), OmnilabRecord(1050, 300, 60)),
                Session(5, 2, Start2, 1200),
                Details(5, 2, Start2, OmnilabRecord(1200, 100, 0), OmnilabRecord(1200, 100, 0)));

            var (download, ptd) = UdfLog.Decode(log);

            Assert.Empty(download.InvalidPackets);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.CPAPChecked, session.TherapyMode);
            Assert.Equal("10", session.Prescription["CPAPPressure"]);
            Assert.Equal(10f, session.EventLog.OfType<SettingsChangeEvent>().Single(e => e.Type == SettingsChangeEventType.Cpap).Value);
            // One AverageCPAP pressure point is expected for each of the two details records.
            Assert.Equal(2, session.EventLog.OfType<PressurePointEvent>().Count(e => e.Type == PressurePointEventType.AverageCPAP));
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.SuspectedAirwayObstruction && e.EventRelativeTime == TimeSpan.FromSeconds(600));
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.SuspectedClearAirway && e.EventRelativeTime == TimeSpan.FromSeconds(1200));
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.SnoreIndex && e.EventRelativeTime == TimeSpan.FromSeconds(2400));
            // The large-leak duration is the four-byte value 90 that follows the LargeLeak event
            // code.
            Assert.Equal(TimeSpan.FromSeconds(90), session.EventLog.OfType<DurationBasedTherapyEvent>().Single(e => e.Type == DurationBasedTherapyEventType.Leak).Duration);
            var summary = Assert.IsType<OmnilabSummary>(session.TherapyDeviceSummary);
            // One event of each kind in one connected hour.
            Assert.Equal(1f, summary.GetStatistic(MMAPTypes.ObstructiveApneaIndex), 3);
            Assert.Equal(1f, summary.GetStatistic(MMAPTypes.CentralApneaIndex), 3);
            Assert.Equal(1f, summary.GetStatistic(MMAPTypes.SnoreIndex), 3);
            Assert.Equal(TimeSpan.FromSeconds(90), summary.GetStatistic(TimeAtTypes.LargeLeakTimeAt));
            // 1.5 large-leak minutes of 60 connect minutes.
            Assert.Equal(2.5f, summary.GetStatistic(MMAPTypes.TotalTimeOfLargeLeakPct), 3);
            // CpapAvg is the mean of 9.5 and 10.5 (raw 950 and 1050 hundredths). TotalLeakAvg is
            // the mean of 20 and 30 and UnintentionalLeakAvg the mean of 4 and 6, all from raw
            // tenths.
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.CpapAvg), 3);
            Assert.Equal(25f, summary.GetStatistic(MMAPTypes.TotalLeakAvg), 3);
            Assert.Equal(5f, summary.GetStatistic(MMAPTypes.UnintentionalLeakAvg), 3);
            Assert.Equal(12f, ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary.GetStatistic(MMAPTypes.CpapAvg), 3);
        }

        /// <summary>
        /// Each raw value means 25 cmH2O in that FCV's unit (250 tenths, 2500 hundredths), and each
        /// FCV reports it with its own error type.
        /// </summary>
        [Theory]
        [InlineData(3, 250, UDFParserErrorType.UDFBadCPAPRxSetting)]
        [InlineData(1, 2500, UDFParserErrorType.BadCPAPSetting)]
        [InlineData(5, 2500, UDFParserErrorType.InvalidCPAPSetting)]
        public void CpapSettingOutOfRangeIsThatPacketsErrorWhileTheOtherSessionDecodes(byte fcv, int cpap, UDFParserErrorType error)
        {
            // The second session's pressure is 10 cmH2O in each unit: 100 tenths for Yoda, 1000
            // hundredths otherwise.
            var log = UdfLog.Log(Session(fcv, 1, Start1, cpap), Session(fcv, 2, Start2, fcv == 3 ? 100 : 1000));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(log);

            var bad = Assert.Single(download.InvalidPackets);
            // The cast to UDFSessionPacket exposes the session ID, which shows that the refused
            // packet is session 1.
            Assert.Equal(1u, ((UDFSessionPacket)bad).SessionID);
            Assert.Equal(error, Assert.Single(bad.Errors).ErrorType);
            Assert.Equal(2u, Assert.Single(download.Sessions).SessionID);
        }

        [Fact]
        public void OmnilabEventCodeThatNoMemberNamesIsThatPacketsErrorWhileTheOtherSessionDecodes()
        {
            // Code 41 goes where SevereSnore would be, at 2400 s; the rest of the packet is
            // unchanged.
            var log = UdfLog.Log(Session(5, 1, Start1, 1000, 41), Session(5, 2, Start2, 1000));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(log);

            var bad = Assert.Single(download.InvalidPackets);
            Assert.Equal(1u, ((UDFSessionPacket)bad).SessionID);
            Assert.Equal(UDFParserErrorType.unknownCompilanceEventType, Assert.Single(bad.Errors).ErrorType);
            Assert.Equal(2u, Assert.Single(download.Sessions).SessionID);
        }

        [Fact]
        public void OmnilabFlowTriggerSensitivityOffItsWholeStepsIsThatPacketsError()
        {
            // Bi-level with a flow trigger sensitivity of raw 35 tenths, 3.5; the limits are 1 to 9 in whole steps.
            var payload = UdfLog.Log(new byte[] { (byte)OmnilabComplianceEventCodes.sessionBegin, (byte)OmnilabTherapyModeCodes.BiLevel, (byte)OmnilabTriggerType.Flow, 35, 30, (byte)OmnilabModeAttributeCodes.PrimeMode }, new byte[40]);
            // This payload is built by hand rather than through Session; after its six header
            // bytes it holds only 40 zero bytes. The valid session 2 that follows must still
            // decode.
            var log = UdfLog.Log(UdfLog.V2Event(Vent, 5, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, 1, UdfLog.Time(Start1), payload), Session(5, 2, Start2, 1000));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(log);

            Assert.Equal(UDFParserErrorType.BadFlowTriggerSensitivityTimed, Assert.Single(Assert.Single(download.InvalidPackets).Errors).ErrorType);
            Assert.Equal(2u, Assert.Single(download.Sessions).SessionID);
        }


        private static byte[] T3(int seconds)
        {
            // Big-endian three-byte seconds from the session start: 3720 (0x000E88) becomes 0x00,
            // 0x0E, 0x88. Bits above the 24th are dropped by the byte casts.
            return new[] { (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds };
        }

        /// <summary>
        /// A CPAP super compliance packet: the pressure is in tenths (Yoda) or hundredths of cmH2O.
        /// Omnilab's also holds an obstructive and a central apnea, a 90 s large leak and, under
        /// snoreCode, a severe snore.
        /// </summary>
        private static byte[] Session(byte fcv, uint id, DateTime start, int cpap, byte snoreCode = (byte)OmnilabComplianceEventCodes.SevereSnore)
        {
            byte[] payload;
            if (fcv == 3)
            {
                // The second byte places HumidificationMethod.HeatedTube above bit 3 and the value
                // 2 in the low three bits.
                var humidification = new byte[] { 0x20, (byte)(((int)HumidificationMethod.HeatedTube << 3) | 2) };
                // Connect at 60 s and disconnect at 3660 s give the connected hour that the index
                // assertions divide by. The end at 3720 s sets the session duration.
                payload = UdfLog.Log(
                    new[] { (byte)VentFC0andFC3ComplianceEventCodes.SessionBegin }, YodaRx(cpap, humidification),
                    new[] { (byte)VentFC0andFC3ComplianceEventCodes.PatientConnect }, T3(60), humidification,
                    new[] { (byte)VentFC0andFC3ComplianceEventCodes.PatientDisconnect }, T3(3660), new byte[6],
                    new[] { (byte)VentFC0andFC3ComplianceEventCodes.SessionEnd }, T3(3720));
            }
            else if (fcv == 1)
            {
                // AHI flag, no-change flags, CPAP mode, a skipped byte, the pressure, 14 bytes;
                // ramp off, no humidifier, alarms off, mask resistance 0, tubing type 15.
                payload = UdfLog.Log(
                    new byte[] { (byte)MerlinComplianceEventCodes.SessionStart, 1, 0, (byte)MerlinTherapyModeCodes.CPAP, 0 }, UdfLog.Be16(cpap), new byte[14],
                    new byte[11], new byte[] { 0, 15 },
                    new[] { (byte)MerlinComplianceEventCodes.PatientConnect }, T3(60),
                    new[] { (byte)MerlinComplianceEventCodes.Hypopnea }, T3(600), UdfLog.Be32(10),
                    new[] { (byte)MerlinComplianceEventCodes.PatientDisconnect }, T3(3660), new byte[4],
                    new[] { (byte)MerlinComplianceEventCodes.SessionEnd }, T3(3720));
            }
            else
            {
                // CPAP mode, three unused bytes, the PrimeMode attribute, the pressure, 16 unused
                // bytes; ramp off, heated tube, alarms (apnea 20 s), mask resistance, tubing 15.
                var humidification = new byte[] { 0x20, (byte)(((int)HumidificationMethod.HeatedTube << 3) | 2) };
                // Events at 600, 1200, 1800 and 2400 s, each followed by a four-byte value (10,
                // 10, 90, 0), match the event times and the 90 s leak duration asserted in the
                // Omnilab test.
                payload = UdfLog.Log(
                    new byte[] { (byte)OmnilabComplianceEventCodes.sessionBegin, (byte)OmnilabTherapyModeCodes.CPAP, 0, 0, 0, (byte)OmnilabModeAttributeCodes.PrimeMode }, UdfLog.Be16(cpap), new byte[16],
                    new byte[3], humidification, new byte[] { 0, 20, 0, 0, 0, 0, 0, 0, 0, 15 },
                    new[] { (byte)OmnilabComplianceEventCodes.patientConnect }, T3(60),
                    new[] { (byte)OmnilabComplianceEventCodes.SeveralApneaObstruction }, T3(600), UdfLog.Be32(10),
                    new[] { (byte)OmnilabComplianceEventCodes.SeveralApneaClear }, T3(1200), UdfLog.Be32(10),
                    new[] { (byte)OmnilabComplianceEventCodes.LargeLeak }, T3(1800), UdfLog.Be32(90),
                    new[] { snoreCode }, T3(2400), UdfLog.Be32(0),
                    new[] { (byte)OmnilabComplianceEventCodes.patientDisconnect }, T3(3660), new byte[14],
                    new[] { (byte)OmnilabComplianceEventCodes.sessionEnd }, T3(3720));
            }

            // The id argument becomes the packet's session ID, which the tests compare with
            // SessionID 1 and 2.
            return UdfLog.V2Event(Vent, fcv, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// The Yoda FCV 3 prescription block: no-change flags, CPAP mode, a skipped byte, the
        /// pressure in tenths, 12 reserved bytes, ramp off, humidification, mask resistance,
        /// tubing, apnea alarm 20 s, disconnect and low minute ventilation alarms off.
        /// </summary>
        private static byte[] YodaRx(int cpapTenths, byte[] humidification)
        {
            // Three bytes, the big-endian pressure, 15 zero bytes, the humidification bytes and
            // five alarm bytes: 27 bytes in all with two humidification bytes.
            return UdfLog.Log(new byte[] { 0, (byte)VentFC0andFC3TherapyModeCodes.Cpap, 0 }, UdfLog.Be16(cpapTenths), new byte[15], humidification, new byte[] { 0, 0, 20, 0, 0 });
        }

        /// <summary>A details periodic packet of 60 s records, one sample per channel, at the connect time.</summary>
        private static byte[] Details(byte fcv, uint id, DateTime start, params byte[][] records)
        {
            // Omnilab records carry one more channel than the others, the unintentional leak that
            // OmnilabRecord appends.
            var channels = fcv == 5 ? 15 : 14;
            // Each descriptor uses channel code i and the same last two fields for every channel.
            var descriptors = Enumerable.Range(0, channels).Select(i => ((byte)i, 1, (byte)8)).ToArray();
            // The start is 60 s after the session start, the PatientConnect time. Each record
            // covers 60 s, so two records span two minutes.
            return UdfLog.Periodic(2, Vent, fcv, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start.AddSeconds(60)), records.Length, 60, descriptors, 0, UdfLog.Log(records));
        }

        /// <summary>CPAP, 2 skipped, total leak, tidal volume, PIF, % triggered, rate, % Ti/Ttot, alarms, MV, hypopneas, CA, OA, unintentional leak.</summary>
        private static byte[] YodaRecord(int cpapTenths, byte leak, byte hypopneas)
        {
            // 16 bytes: the two-byte pressure, two skipped bytes, then twelve one-byte fields.
            // Only the leak and hypopnea count vary between calls; the unintentional leak is fixed
            // at 5.
            return UdfLog.Log(UdfLog.Be16(cpapTenths), new byte[2], new byte[] { leak, 45, 30, 50, 15, 40, 0, 8, hypopneas, 0, 0, 5 });
        }

        /// <summary>CPAP, 8 skipped, tidal volume avg/min/max, total leak (tenths), PIF, MV, rate, % triggered, % Ti/Ttot.</summary>
        private static byte[] MerlinRecord(int cpapHundredths, int leakTenths)
        {
            // 25 bytes, all multi-byte fields big-endian. Only the pressure and total leak vary
            // between calls.
            return UdfLog.Log(UdfLog.Be16(cpapHundredths), new byte[8], UdfLog.Be16(450), UdfLog.Be16(400), UdfLog.Be16(500), UdfLog.Be16(leakTenths), UdfLog.Be16(300), UdfLog.Be16(80), new byte[] { 15, 40, 35 });
        }

        /// <summary>The Merlin record followed by the unintentional leak (tenths).</summary>
        private static byte[] OmnilabRecord(int cpapHundredths, int leakTenths, int unintentionalLeakTenths)
        {
            // 27 bytes: the 25-byte Merlin layout followed by a big-endian unintentional leak,
            // which fills Omnilab's fifteenth channel.
            return UdfLog.Log(MerlinRecord(cpapHundredths, leakTenths), UdfLog.Be16(unintentionalLeakTenths));
        }
    }
}
