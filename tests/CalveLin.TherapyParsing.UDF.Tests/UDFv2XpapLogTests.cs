/*
 * Decodes hand-built version 2 XPAP logs and checks the therapy data that comes out. Fc2Session
 * and Fc2Details, and Fc4Session and Fc4Details, lay out the same night in two family content
 * versions whose codes, byte layouts, summary types and histogram counters differ. Periodic adds a
 * waveform at 120 s, inside the connection. The FCV 2 and FCV 4 tests each decode two sessions
 * through UdfLog.Decode, and the averagePressure argument (95 and 105) tells their summaries
 * apart. Further tests cover an FCV 3 get config response, a details packet whose session is
 * missing and an FCV 5 compliance packet.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics.Histogram;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 2 XPAP logs of family content versions 2 and 4 (FCV 3 for a get config response).
    /// Each session is an auto-CPAP super compliance packet (begin with the prescription, connect
    /// at 60 s, disconnect with the connection statistics at 3660 s, end at 3720 s), its super
    /// compliance details packet and a periodic packet inside the connection.
    /// </summary>
    public class UDFv2XpapLogTests
    {
        private const byte Xpap = (byte)FamilyTypes.XPAPFamily;
        /// <summary>
        /// The starts are a day apart so two sessions never share a start time.
        /// </summary>
        private static readonly DateTime Start1 = new DateTime(2024, 3, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        [Fact]
        public void Fcv2LogDecodesSessionsWithEventsSettingsSummariesHistogramAndWaveform()
        {
            // Each session's packets stay together in order: compliance, details, then waveform.
            var (download, ptd) = UdfLog.Decode(UdfLog.Log(
                Fc2Session(1, Start1, 95), Fc2Details(1, Start1), Periodic(2, 1, Start1, 5),
                Fc2Session(2, Start2, 105), Fc2Details(2, Start2), Periodic(2, 2, Start2, 5)));

            Assert.Empty(download.InvalidPackets);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            Assert.Equal(TherapyModes.AutoCpapPlusFlex, session.TherapyMode);
            // 3720 s is the sum of the connect, disconnect and end offsets, 60 + 3600 + 60.
            Assert.Equal(TimeSpan.FromSeconds(3720), session.Duration);
            // Pressures are in tenths: the begin byte 150 becomes the text "15".
            Assert.Equal("15", session.Prescription["AutoSetMaximumPressureSetting"]);
            // The time zone byte 0xFB is read as a signed byte, which is -5.
            Assert.Equal("-5", session.Prescription["Time Zone Offset"]);
            Assert.Equal(2f, session.EventLog.OfType<SettingsChangeEvent>().Single(e => e.Type == SettingsChangeEventType.FlexSetting).Value);
            // The apnea record sits at 60 + 600 = 660 s, and its byte 20 moves the event back to
            // 640 s.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ObstructedAirwayApnea && e.EventRelativeTime == TimeSpan.FromSeconds(640));
            var summary = Assert.IsType<Q50SeriesSummary>(session.TherapyDeviceSummary);
            // 6 is the second of the Be16s counts, the apnea count the summary comment pairs with
            // 2 minutes.
            Assert.Equal(6f, summary.GetStatistic(MMAPTypes.EventIndexApneas), 3);
            // The disconnect byte 110 in tenths gives 11, and the averagePressure byte 95 gives
            // the 9.5 below.
            Assert.Equal(11f, summary.GetStatistic(MMAPTypes.NinetiethPercentilePressure), 3);
            Assert.Equal(9.5f, summary.GetStatistic(MMAPTypes.AveragePressure), 3);
            // Session 2 was built with 105, so its average is 10.5 and not session 1's value.
            Assert.Equal(10.5f, ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary.GetStatistic(MMAPTypes.AveragePressure), 3);
            // The 10 cmH2O bin comes from the details pressure byte 100, and its snore count 5 is
            // the SnoringAtPressure record's Be16(5) for pressure 100.
            var at10 = session.PressureHistogram.Single(h => h.Pressure == 10);
            Assert.Equal(2700u, at10.FindCounterInHistogram(HistogramCounterTypes.Time).StatValue);
            Assert.Equal(5u, at10.FindCounterInHistogram(HistogramCounterTypes.SnoreCount).StatValue);
            Assert.True(session.HasPeriodicData);
            // The one waveform channel becomes FlowRate under FCV 2; the same channel code gives
            // Pressure under FCV 4 in the next test.
            Assert.Equal(PeriodicChannelTypes.FlowRate, ((PeriodicChannel)Assert.Single(ptd.ChannelSets[1])).ChannelInfo.ChannelType);
        }

        [Fact]
        public void Fcv4LogDecodesSessionsWithEventsSettingsSummariesHistogramAndWaveform()
        {
            // The same night as the FCV 2 test, in FCV 4 packets, with two samples per waveform
            // record.
            var (download, ptd) = UdfLog.Decode(UdfLog.Log(
                Fc4Session(1, Start1, 95), Fc4Details(1, Start1), Periodic(4, 1, Start1, 2),
                Fc4Session(2, Start2, 105), Fc4Details(2, Start2), Periodic(4, 2, Start2, 2)));

            Assert.Empty(download.InvalidPackets);
            Assert.Equal(2, ptd.Sessions.Count);
            var session = ptd.Sessions.Single(s => s.SessionID == 1);
            // FCV 4 maps its begin block to AutoPAP, where FCV 2 gave AutoCpapPlusFlex.
            Assert.Equal(TherapyModes.AutoPAP, session.TherapyMode);
            Assert.Equal(SessionStopConditions.UserInterfaceButton, session.StopCondition);
            // The prescription keys differ from FCV 2: "Minimum Pressure" holds the begin byte 60
            // as "6".
            Assert.Equal("6", session.Prescription["Minimum Pressure"]);
            // The humidification method is stored by its enum name, read from the two-byte
            // humidification block.
            Assert.Equal("HeatedTube", session.Prescription["HumidificationMethod"]);
            Assert.Equal(2f, session.EventLog.OfType<SettingsChangeEvent>().Single(e => e.Type == SettingsChangeEventType.Ramp).Value);
            // The obstruction record sits at 660 s, and its byte 10 moves the event back to 650 s.
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.Obstructed && e.EventRelativeTime == TimeSpan.FromSeconds(650));
            var summary = Assert.IsType<Q60AndTorchAutoSeriesSummary>(session.TherapyDeviceSummary);
            // 4 is the second Be16s count, the obstructed airway apnea count.
            Assert.Equal(4f, summary.GetStatistic(MMAPTypes.OBSTRUCTED_AIRWAY_APNEA_INDEX), 3);
            // LEAK 25 is the middle of the three leak bytes 40, 25 and 60.
            Assert.Equal(25f, summary.GetStatistic(MMAPTypes.LEAK), 3);
            Assert.Equal(9.5f, summary.GetStatistic(MMAPTypes.PRESSURE), 3);
            Assert.Equal(10.5f, ptd.Sessions.Single(s => s.SessionID == 2).TherapyDeviceSummary.GetStatistic(MMAPTypes.PRESSURE), 3);
            // FCV 4 histograms use the SecondsAtPressure and SnoresAtPressure counters, where FCV
            // 2 used Time and SnoreCount.
            var at8 = session.PressureHistogram.Single(h => h.Pressure == 8);
            Assert.Equal(1800u, at8.FindCounterInHistogram(HistogramCounterTypes.SecondsAtPressure).StatValue);
            // The 5 comes from the PureSnoreFrequencies record for pressure byte 100, which is the
            // 10 cmH2O bin.
            Assert.Equal(5u, session.PressureHistogram.Single(h => h.Pressure == 10).FindCounterInHistogram(HistogramCounterTypes.SnoresAtPressure).StatValue);
            Assert.True(session.HasPeriodicData);
            Assert.Equal(PeriodicChannelTypes.Pressure, ((PeriodicChannel)Assert.Single(ptd.ChannelSets[1])).ChannelInfo.ChannelType);
        }

        [Fact]
        public void Fcv3DeviceUsageResponseAddsItsDeviceStatusToTheDownload()
        {
            // One DeviceUsageParameters entry: Be16(14) is read out as 14 trial days, the 4 that
            // follows as days used, and the remaining bytes supply the four yes or no properties
            // checked below.
            var payload = UdfLog.Log(new byte[] { (byte)XpapFC3ConfigurationParameters.DeviceUsageParameters }, UdfLog.Be16(14), new byte[] { 10, 4, 0x0B }, UdfLog.Be32(0), new byte[] { 0x0C });

            // The FCV 3 response sits beside an FCV 2 session in one log, and no packet is refused
            // for the mix.
            var (download, _) = UdfLog.Decode(UdfLog.Log(Fc2Session(1, Start1, 95), UdfLog.GetConfigResponse(2, Xpap, 3, 0, payload)));

            Assert.Empty(download.InvalidPackets);
            // The response is kept in ConfigPayloads as a UDFvNDeviceStatusGetConfigResponse,
            // whose DeviceStatus maps property names to text such as "1" and "0".
            var status = Assert.IsType<UDFvNDeviceStatusGetConfigResponse>(Assert.Single(download.ConfigPayloads)).DeviceStatus;
            Assert.Equal("14", status[DevicePropertyNames.NumAutoTrialDays]);
            Assert.Equal("4", status[DevicePropertyNames.NumAutoTrialDaysUsed]);
            Assert.Equal("1", status[DevicePropertyNames.IsInAutoCheckMode]);
            Assert.Equal("0", status[DevicePropertyNames.IsInAutoTrialMode]);
            Assert.Equal("1", status[DevicePropertyNames.IsBiLevelCapable]);
            Assert.Equal("0", status[DevicePropertyNames.IsAutoCheckCapable]);
        }

        [Fact]
        public void DetailsWithoutItsSessionIsThatPacketsErrorWhileTheRestDecode()
        {
            // The second details packet names session 3, which has no compliance packet, while
            // session 2's details are absent.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(UdfLog.Log(
                Fc4Session(1, Start1, 95), Fc4Details(1, Start1), Fc4Session(2, Start2, 105), Fc4Details(3, Start2)));

            var bad = Assert.Single(download.InvalidPackets);
            Assert.Equal(SessionPacketLogs.UdfLogTypeSuperComplianceDetails, ((UDFSessionPacket)bad).LogID);
            // The missing session surfaces as UnexpectedNullValue, not as the NonExistentSession
            // that sensor packets get.
            Assert.Equal(UDFParserErrorType.UnexpectedNullValue, Assert.Single(bad.Errors).ErrorType);
            // Three of the four packets stay valid and both sessions are still built.
            Assert.Equal(3, download.ValidPackets.Count);
            Assert.Equal(2, download.Sessions.Count);
        }

        [Fact]
        public void Fcv5LimitedFunctionalityHumidificationChangeSkipsOnlyItsPayload()
        {
            // Begin (limited functionality; auto bi-level, its 5 pressure and 8 other bytes
            // skipped), connect at 60 s, a humidification change, disconnect at 3660 s with 13
            // statistics bytes, end at 3720 s.
            var payload = UdfLog.Log(
                new byte[] { (byte)XpapFC4ComplianceEventCodes.SessionBegin, 0x80, 0x60 }, new byte[13],
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientConnect }, UdfLog.Be16(60), new byte[2],
                new[] { (byte)XpapFC4ComplianceEventCodes.HumidificationChange }, new byte[4],
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new byte[13],
                new[] { (byte)XpapFC4ComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[5]);

            // The FCV 5 packet is a plain compliance log, not super compliance, built with the FCV
            // 4 compliance codes.
            var (download, ptd) = UdfLog.Decode(UdfLog.V2Event(Xpap, 5, (byte)SessionPacketLogs.UdfLogTypeCompliance, 1, UdfLog.Time(Start1), payload));

            Assert.Empty(download.InvalidPackets);
            var session = Assert.Single(ptd.Sessions);
            Assert.Equal(TherapyModes.ASVAutomatic, session.TherapyMode);
            // The disconnect can land at 3660 s only if the skipped begin bytes and the
            // humidification change's 4 bytes were each consumed exactly, since a misread would
            // shift every later record.
            Assert.Contains(session.EventLog.OfType<StateChangeEvent>(), e => e.Type == StateChangeEventType.PatientDisconnect && e.EventRelativeTime == TimeSpan.FromSeconds(3660));
        }

        private static byte[] Be16s(params int[] values)
        {
            // Joins the Be16 encoding of each value, in order, into one array.
            return UdfLog.Log(values.Select(UdfLog.Be16).ToArray());
        }

        /// <summary>
        /// FCV 2 super compliance: begin (patient button; auto 6.0-15.0, ramp 15 min from 4.0,
        /// flex 2, humidifier 3, resistance 2, altitude 1, auto on/off, zone -5; current 8.0),
        /// disconnect statistics (titrated 7.0-12.0, 90% 11.0, the given average, 2 min / 6 apneas,
        /// 3 NRAH, 1 min large leak, 2 severe snores, 4 hypopneas, 5 flow limitations, leak 40/25/60),
        /// end (patient button, humidifier 3).
        /// </summary>
        private static byte[] Fc2Session(uint id, DateTime start, byte averagePressure)
        {
            // Each event is a code, a Be16 offset from the previous event and its data bytes. In
            // FCV 2 the connect carries no data bytes, unlike the FCV 4 connect, which carries a
            // pressure and the humidification block.
            var payload = UdfLog.Log(
                new byte[] { (byte)XpapFC2ComplianceEventCodes.SessionBegin, 0x01, 2, 60, 150, 0, 15, 40, 0x82, 0x83, 0x02, 1, 0x50, 0xFB, 80, 80 },
                new[] { (byte)XpapFC2ComplianceEventCodes.PatientConnect }, UdfLog.Be16(60),
                new[] { (byte)XpapFC2ComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new byte[] { 70, 120, 110, averagePressure },
                Be16s(2, 6, 3, 0, 0, 1, 0, 2, 4, 0, 0, 5), new byte[] { 40, 25, 60 },
                new[] { (byte)XpapFC2ComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[] { 1, 0, 0x83 });
            // The details and waveform packets for this session must use the same ID and start.
            return UdfLog.V2Event(Xpap, 2, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 2 details: 8.0 at the connect, an obstructed apnea begun 20 s before 660 s, 10.0 at
        /// 1260 s, leak 30 with 2 snores at 2460 s, 10.0 at the disconnect, 5 snores at 10.
        /// </summary>
        private static byte[] Fc2Details(uint id, DateTime start)
        {
            // Records are a code, a Be16 offset from the previous record and their data.
            // SnoringAtPressure instead puts its pressure bytes 0 and 100 before the Be16(5)
            // count.
            var payload = UdfLog.Log(
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(60), new byte[] { 80 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayApnea }, UdfLog.Be16(600), new byte[] { 20 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(600), new byte[] { 100 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.TotalLeak }, UdfLog.Be16(1200), new byte[] { 30, 2 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(1200), new byte[] { 100 },
                new byte[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure, 0, 100 }, UdfLog.Be16(5));
            return UdfLog.V2Event(Xpap, 2, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 4 super compliance: begin (menu; auto 6.0-15.0, OptiStart off, ramp 15 min from 4.0,
        /// SoftPAP 2, heated tube 3 / humidity 2, mask resistance 2, altitude 1, auto on/off, zone
        /// 5, auto trial 30 days), connect (8.0, heated tube), disconnect (10.0; titrated 7.0-12.0,
        /// 90% 11.0, the given average, 1 min / 4 obstructed and 1 min / 2 clear airway apneas,
        /// 3 severe snores, 5 hypopneas, 1 RERA, 2 flow limitations, leak 40/25/60), end (button;
        /// ambient 22/1 degrees, 45/3 %).
        /// </summary>
        private static byte[] Fc4Session(uint id, DateTime start, byte averagePressure)
        {
            // The same two bytes go into the begin and connect events, so both report the same
            // humidification.
            var humidification = new byte[] { 0xA0, 0x09 };
            // Unlike FCV 2, the begin carries the humidification block and a 7-byte tail, and the
            // disconnect opens with three bytes before the titrated pressures, so the two layouts
            // are not interchangeable.
            var payload = UdfLog.Log(
                new byte[] { (byte)XpapFC4ComplianceEventCodes.SessionBegin, 0x01, 0x40, 60, 150, 0, 0, 0, 15, 40, 0x82 }, humidification, new byte[] { 0x10, 1, 0x50, 0x0A, 30 }, new byte[7],
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientConnect }, UdfLog.Be16(60), new byte[] { 80, 0, 0 }, humidification,
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new byte[] { 100, 0, 0, 70, 120, 110, averagePressure },
                Be16s(1, 4, 1, 2, 0, 0, 0, 3, 5, 0, 1, 2), new byte[] { 40, 25, 60 },
                new[] { (byte)XpapFC4ComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[] { 2, 22, 1, 45, 3 });
            return UdfLog.V2Event(Xpap, 4, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 4 details: 8.0 at the connect, an obstruction begun 10 s before 660 s, leak 30 with
        /// 2 snores and 9.5 average at 1260 s, 10.0 at the disconnect, 5 snores at 10.
        /// </summary>
        private static byte[] Fc4Details(uint id, DateTime start)
        {
            // Offsets add up: 60, then 660, then 1260, and the last CPAPPressure at 1260 + 2400 =
            // 3660 s, the disconnect.
            var payload = UdfLog.Log(
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.CPAPPressure }, UdfLog.Be16(60), new byte[] { 80 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.Obstructed }, UdfLog.Be16(600), new byte[] { 10 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.LeakAndSnoreFrequencies }, UdfLog.Be16(600), new byte[] { 30, 2, 95 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.CPAPPressure }, UdfLog.Be16(2400), new byte[] { 100 },
                new byte[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.PureSnoreFrequencies, 0, 100 }, UdfLog.Be16(5));
            return UdfLog.V2Event(Xpap, 4, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), payload);
        }

        /// <summary>A waveform packet of two 1 s records at 120 s, one channel of the given samples per record.</summary>
        private static byte[] Periodic(byte fcv, uint id, DateTime start, int samples)
        {
            // Sample bytes run from 1 to 2 × samples, one byte per sample across both records;
            // samples 5 gives bytes 1 to 10.
            var payload = Enumerable.Range(1, 2 * samples).Select(i => (byte)i).ToArray();
            // Starts at 120 s, inside the connection from 60 to 3660 s; a time outside it would be
            // refused as UDF_PERIODIC_OUTSIDE_OF_CONNECTION.
            return UdfLog.Periodic(2, Xpap, fcv, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, id, UdfLog.Time(start.AddSeconds(120)), 2, 1, new[] { ((byte)0, samples, (byte)8) }, 0, payload);
        }
    }
}
