/*
 * Tests that build version 1, 2 and 3 logs with the UdfLog helpers, decode them with
 * UnifiedDeviceDataFormatFactory.Create into a UDFDownload, then have Convert fill a
 * PatientTherapyDeviceData and check its sessions, events, connections, summaries and histograms.
 * Every expected time is counted in seconds from Start, so the fixtures and the assertions must
 * change together. Start, V2Session and OtherDataFormat are internal because
 * EssentialDataAndSetConfigResponseTests reuses them. The last tests cover Convert's argument
 * checks: null arguments, a UDFDownload subtype it does not recognise, and a data format that is
 * not a UDF download.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.Common.Interfaces;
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
    /// UnifiedDeviceDataFormatFactory.Convert: a decoded download becomes patient therapy data.
    /// </summary>
    public class ConvertTests
    {
        /// <summary>
        /// Embedded in every fixture's header and timestamp records, so sessions are expected to
        /// start exactly here.
        /// </summary>
        internal static readonly DateTime Start = new DateTime(2024, 3, 1, 22, 0, 0);

        /// <summary>
        /// A version 1 XPAP session: connect, CPAP at 10 cmH2O (its pressure takes effect 30 s
        /// later), humidifier 3 at 10 s, autodata at 70 s (2 obstructive apneas, leak 18 L/min),
        /// 30 s of apnea at 100 s, stop at 3700 s. Each record: code, length, two-byte seconds since
        /// the previous record, data.
        /// </summary>
        private static byte[] V1Log(SessionPacketLogs logId)
        {
            // The record gaps 0, 0, 0, 10, 60, 30 and 3600 add up to 3700 s, the session duration
            // that Version1LogConverts… expects.
            var payload = UdfLog.Log(
                UDFv1LogTests.Timestamp(Start),
                UDFv1LogTests.Record(EventCodes.StateTransition, 0, 3),
                UDFv1LogTests.Record(EventCodes.TherapyMode, 0, 0),
                UDFv1LogTests.Record(EventCodes.Cpap, 0, UdfLog.Be16(1000)),
                UDFv1LogTests.Record(EventCodes.Humidifier, 10, 3),
                UDFv1LogTests.Record(EventCodes.ComplianceToggle, 60, 0x04, 0xC4),
                UDFv1LogTests.Record(EventCodes.ApneaTimeOverThreshold, 30, 5, 0, 0),
                UDFv1LogTests.Record(EventCodes.ErrorTransition, 3600, 2));
            // The log ID is the parameter, so the same records can be decoded either as a summary
            // run or as a detailed log.
            return UdfLog.V1Event(0, 0, (byte)logId, 1, UdfLog.Time(Start), payload);
        }

        /// <summary>
        /// A version 2 XPAP (FCV 2) compliance packet: begin with a CPAP 10 cmH2O prescription and
        /// humidifier 3, connect at 60 s, a 600 s clock rollover, disconnect 3000 s later (3660 s),
        /// end at 3690 s.
        /// </summary>
        internal static byte[] V2Session(uint sessionId, DateTime start)
        {
            // The gaps 60 + 600 + 3000 + 30 give the 3690 s duration, and 60 + 600 + 3000 gives
            // the disconnect at 3660 s that the version 2 test asserts.
            var payload = UdfLog.Log(
                new byte[] { 1, 0x01, 0, 100, 0, 0, 0, 0, 0, 0x83, 0, 0, 0, 0 },
                new byte[] { 3 }, UdfLog.Be16(60),
                new byte[] { 5 }, UdfLog.Be16(600),
                new byte[] { 4 }, UdfLog.Be16(3000),
                new byte[] { 2 }, UdfLog.Be16(30), new byte[] { 1, 0, 0x83 });
            // Session ID and start are parameters, so the essential-data tests can build two
            // distinct packets from this one fixture.
            return UdfLog.V2Event((byte)FamilyTypes.XPAPFamily, 2, (byte)SessionPacketLogs.UdfLogTypeCompliance, sessionId, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// Decodes and converts in one step, so each test only needs to choose the log bytes and
        /// the source category.
        /// </summary>
        private static PatientTherapyDeviceData Convert(byte[] log, SourceCategories category)
        {
            // The factory is built with the log's first byte as its version, so one helper serves
            // all three versions.
            var factory = new UnifiedDeviceDataFormatFactory(log[0]);
            var download = (UDFDownload)factory.Create(log);
            // Failing here makes a broken fixture show up as a decode error, instead of as a
            // missing session later on.
            Assert.Empty(download.InvalidPackets);
            // DataSource is set so the tests can see it copied onto each session; the category
            // decides whether a version 1 summary is rebuilt.
            var ptd = new PatientTherapyDeviceData { DataSource = DeviceDataSource.ManualCheckAgent, DataSourceCategory = category };
            // Convert fills ptd in place rather than returning a new object.
            factory.Convert(ptd, download);
            return ptd;
        }

        [Fact]
        public void Version1LogConvertsToDurationBasedSessionWithExtractedPressures()
        {
            var ptd = Convert(V1Log(SessionPacketLogs.SummaryRun), SourceCategories.Download);

            var session = Assert.Single(ptd.Sessions);
            Assert.Equal(Start, session.SessionStartTime);
            Assert.Equal(TimeSpan.FromSeconds(3700), session.Duration);
            Assert.Equal(DeviceDataSource.ManualCheckAgent, session.DataSource);
            Assert.Equal(SessionStopConditions.StopWithConnectButton, session.StopCondition);
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.NonAutoCPAP && e.Value == 10f);
            Assert.Contains(session.EventLog.OfType<TherapyEvent>(), e => e.Type == TherapyEventType.ObstructiveApnea && e.Value == 2f && e.EventRelativeTime == TimeSpan.FromSeconds(40));
            var pressure = session.EventLog.OfType<PressureChangeEvent>().Single();
            // The pressure takes effect 30 s in and lasts to the end: 3700 − 30 = 3670 s.
            Assert.Equal((PressureChangeEventType.Cpap, 10f, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(3670)), (pressure.Type, pressure.Value, pressure.EventRelativeTime, pressure.Duration));
            var leak = session.EventLog.OfType<FlowEvent>().Single();
            // 3630 s is 3700 − 70, the span from the autodata record to the end of the session.
            Assert.Equal((FlowEventType.Average, 18f, TimeSpan.FromSeconds(3630)), (leak.Type, leak.Value, leak.Duration));
            var connection = Assert.Single(session.PatientConnections);
            // A single connection covers the whole session, starting at Start and lasting 3700 s.
            Assert.Equal((Start, TimeSpan.FromSeconds(3700)), (connection.ConnectionStart, connection.ConnectionDuration));

            var summary = Assert.IsType<SleepTrendSummary2>(session.TherapyDeviceSummary);
            Assert.Equal(10f, summary.CPAPSetting);
            Assert.Equal(3u, summary.HumidifierSetting);
            Assert.Equal(TimeSpan.FromSeconds(30), summary.SecondsApnea);
            Assert.Equal(21f, summary.MaxLeak);
            // Filled by the pressure extractor from the duration-based events.
            Assert.Equal(18f, summary.AvgLeak);
            // The 10 cmH2O bin counts the same 3670 s that the pressure event lasts.
            var bin = session.PressureHistogram.Single(b => b.Pressure == 10);
            Assert.Equal(3670u, bin.FindCounterInHistogram(HistogramCounterTypes.Seconds).StatValue);
        }

        /// <summary>
        /// The same records are decoded as a detailed log, so any summary can only come from
        /// Convert rebuilding it, and that happens only for the category marked true.
        /// </summary>
        [Theory]
        [InlineData(SourceCategories.PrimaryRemOSDefaultType, true)]
        [InlineData(SourceCategories.Download, false)]
        public void Version1TrendSummaryIsRebuiltOnlyForThePrimarySourceCategories(SourceCategories category, bool rebuilt)
        {
            // A detailed log decodes to a session without summary or histogram.
            var session = Convert(V1Log(SessionPacketLogs.DetailedLog), category).Sessions.Single();

            // For Download the summary stays null, and nothing else about the session is checked.
            if (!rebuilt)
            {
                Assert.Null(session.TherapyDeviceSummary);
                return;
            }

            // The rebuilt summary must agree with the summary-run values of the first test, apart
            // from MaxLeak, which is not asserted here.
            var summary = Assert.IsType<SleepTrendSummary2>(session.TherapyDeviceSummary);
            Assert.Equal(10f, summary.CPAPSetting);
            Assert.Equal(3u, summary.HumidifierSetting);
            Assert.Equal(TimeSpan.FromSeconds(30), summary.SecondsApnea);
            Assert.Equal(18f, summary.AvgLeak);
            Assert.Equal(3670u, session.PressureHistogram.Single(b => b.Pressure == 10).FindCounterInHistogram(HistogramCounterTypes.Seconds).StatValue);
        }

        [Fact]
        public void Version2LogConvertsWithSessionEventsSettingsAndSummary()
        {
            var ptd = Convert(V2Session(7, Start), SourceCategories.Download);

            var session = Assert.Single(ptd.Sessions);
            // The session ID comes from the packet header, and the duration is the 3690 s summed
            // from the record gaps.
            Assert.Equal((7u, Start, TimeSpan.FromSeconds(3690)), (session.SessionID, session.SessionStartTime, session.Duration));
            Assert.Equal(DeviceDataSource.ManualCheckAgent, session.DataSource);
            Assert.Equal(SessionStartConditions.PatientButton, session.StartCondition);
            // Prescription keys are the setting enum's name plus "Setting"; the values are
            // strings.
            Assert.Equal("10", session.Prescription[SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP + "Setting"]);
            Assert.Contains(session.EventLog.OfType<SettingsChangeEvent>(), e => e.Type == SettingsChangeEventType.ConstantPressureTherapyEPAPIPAP && e.Value == 10f && e.EventRelativeTime == TimeSpan.FromSeconds(60));
            Assert.Contains(session.EventLog.OfType<StateChangeEvent>(), e => e.Type == StateChangeEventType.PatientDisconnect && e.EventRelativeTime == TimeSpan.FromSeconds(3660));
            var connection = Assert.Single(session.PatientConnections);
            // The connection runs from the connect at 60 s to the disconnect at 3660 s, which is
            // 3600 s.
            Assert.Equal((Start.AddSeconds(60), TimeSpan.FromSeconds(3600)), (connection.ConnectionStart, connection.ConnectionDuration));
            // A version 2 XPAP log yields a Q50SeriesSummary; the version 3 test below expects a
            // NirvanaSeriesSummary.
            var summary = Assert.IsType<Q50SeriesSummary>(session.TherapyDeviceSummary);
            Assert.Equal(10f, summary.GetStatistic(MMAPTypes.CpapSetting));
            Assert.Equal(3u, summary.FindStatistic(CounterTypes.HumidifierHeatSetting).StatValue);
        }

        [Fact]
        public void Version3LogConvertsKeepingTheTherapyModeVariant()
        {
            // XPAP FCV 6 compliance: begin, a prescription (auto CPAP, auto-trial variant, CPAP 10
            // cmH2O), end at 3600 s.
            var payload = UdfLog.Log(
                new byte[] { 0, 0 },
                new byte[] { 1, 0, 1, 1, 1, 1, 2, 10, 1, 100 },
                new byte[] { 2 }, UdfLog.Be16(3600), new byte[] { 0, 20, 1, 40, 2, 0, 0 });
            // Each (ID, size) pair declares an event ID and its data length, and each payload
            // record is that ID followed by that many bytes. For example, ID 2 is followed by the
            // two-byte 3600 and seven more bytes, nine in all.
            var log = UdfLog.V3Event((byte)FamilyTypes.XPAPFamily, 6, (byte)SessionPacketLogs.UdfLogTypeCompliance, 9, UdfLog.Time(Start), new (byte, byte)[] { (0, 1), (1, 9), (2, 9) }, payload);

            var session = Assert.Single(Convert(log, SourceCategories.Download).Sessions);

            // Both the mode and its variant flag must survive conversion.
            Assert.Equal((TherapyModes.AutoCPAP, TherapyModeVariantFlags.AutoTrial), (session.TherapyMode, session.TherapyModeVariant));
            Assert.Equal(TimeSpan.FromSeconds(3600), session.Duration);
            Assert.Equal("10", session.Prescription["CPAPSetting"]);
            Assert.Equal(10f, Assert.IsType<NirvanaSeriesSummary>(session.TherapyDeviceSummary).GetStatistic(MMAPTypes.CPAPLevel));
        }

        [Fact]
        public void ConvertRejectsNullArguments()
        {
            var factory = new UnifiedDeviceDataFormatFactory(2);
            var download = factory.Create(V2Session(7, Start));

            // The ParamName values show that the first argument is called ptd and the second ddf.
            Assert.Equal("ptd", Assert.Throws<ArgumentNullException>(() => factory.Convert(null, download)).ParamName);
            Assert.Equal("ddf", Assert.Throws<ArgumentNullException>(() => factory.Convert(new PatientTherapyDeviceData(), null)).ParamName);
        }

        [Fact]
        public void ConvertRejectsADownloadOfAnUnsupportedVersion()
        {
            var factory = new UnifiedDeviceDataFormatFactory(2);

            // A UDFDownload subtype that Convert does not recognise gets a UdfException with
            // reason InvalidUDF rather than being ignored.
            var error = Assert.Throws<UdfException>(() => factory.Convert(new PatientTherapyDeviceData(), new OtherVersionDownload()));
            Assert.Equal(UDFParserErrorType.InvalidUDF, error.Reason);
        }

        [Fact]
        public void ConvertLeavesTheTargetUnchangedForADataFormatThatIsNotAUdfDownload()
        {
            // The marker value makes it possible to check that Convert left the object untouched.
            var ptd = new PatientTherapyDeviceData { InteractionType = "kept" };

            // A format that is not a UDF download is skipped without an exception.
            new UnifiedDeviceDataFormatFactory(2).Convert(ptd, new OtherDataFormat());

            Assert.Null(ptd.Sessions);
            Assert.Null(ptd.ChannelSets);
            Assert.Equal("kept", ptd.InteractionType);
        }

        /// <summary>
        /// Has no members; its runtime type exists only so that it matches no known version.
        /// </summary>
        private sealed class OtherVersionDownload : UDFDownload
        {
        }

        /// <summary>
        /// Internal because the essential-data tests pass it in as well.
        /// </summary>
        internal sealed class OtherDataFormat : IDeviceDataFormat
        {
        }
    }
}
