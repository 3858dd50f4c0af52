/*
 * Checks three rules of the decoded therapy model by building raw packets with the UdfLog helpers,
 * decoding them and asserting on the resulting download. The rules are how v1 record times add up
 * on the session clock, which periodic times count as inside a patient connection, and that a
 * second session with an already seen start time goes to InvalidPackets while the first is kept.
 */
using System;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// The therapy model rules the parsers rest on: the session clock, patient connections and
    /// unique session starts.
    /// </summary>
    public class TherapyModelTests
    {
        /// <summary>
        /// Shared with ConvertTests so that the ConvertTests.V2Session packets and the packets
        /// built here refer to the same start time.
        /// </summary>
        private static readonly DateTime Start = ConvertTests.Start;

        /// <summary>
        /// Joins the given packets into one byte log and decodes it, casting the result to
        /// UDFDownload so the tests can read its sessions and invalid packets.
        /// </summary>
        private static UDFDownload Decode(params byte[][] packets)
        {
            var log = UdfLog.Log(packets);
            // The factory is built from the first byte of the joined log, where other tests pass a
            // literal 2 for version 2 logs, so this one helper serves both the v1 event packet and
            // the version 2 sessions below.
            return (UDFDownload)new UnifiedDeviceDataFormatFactory(log[0]).Create(log);
        }

        [Fact]
        public void SessionClockMovesWithLoggedEventsAndTimeUpdatesButNotWithBackFilledEvents()
        {
            // Each v1 record's time counts from the session clock. CPAP at 0 back-fills its pressure
            // at 30 s; a periodic time update adds 1020 minutes; an internal time stamp sets the
            // clock to 20 h.
            var payload = UdfLog.Log(
                UDFv1LogTests.Timestamp(Start),
                UDFv1LogTests.Record(EventCodes.StateTransition, 0, 3),
                UDFv1LogTests.Record(EventCodes.TherapyMode, 0, 0),
                UDFv1LogTests.Record(EventCodes.Cpap, 0, UdfLog.Be16(1000)),
                UDFv1LogTests.Record(EventCodes.Humidifier, 10, 3),
                UDFv1LogTests.Record(EventCodes.TimeUpdatePeriodic, 0),
                UDFv1LogTests.Record(EventCodes.FlexSetting, 5, 2),
                UDFv1LogTests.Timestamp(Start.AddHours(20)),
                UDFv1LogTests.Record(EventCodes.ErrorTransition, 60, 2));

            // The whole record log is wrapped in one detailed log event packet stamped at Start,
            // and Single() fails unless exactly one session results.
            var session = Decode(UdfLog.V1Event(0, 0, (byte)SessionPacketLogs.DetailedLog, 1, UdfLog.Time(Start), payload)).Sessions.Single();

            var settings = session.EventLog.OfType<SettingsChangeEvent>().ToList();
            // The pressure sits at 30 s although its CPAP record is at 0, yet the humidifier at 10
            // s lands at 10 and not 40, so a back-filled time does not advance the clock.
            Assert.Equal(TimeSpan.FromSeconds(30), session.EventLog.OfType<PressureChangeEvent>().Single().EventRelativeTime);
            Assert.Equal(TimeSpan.FromSeconds(10), settings.Single(e => e.Type == SettingsChangeEventType.Humidifier).EventRelativeTime);
            // The clock stood at 10 s after the humidifier, the periodic update added 1020
            // minutes, and the flex record's own 5 s gives 1020 min 15 s.
            Assert.Equal(TimeSpan.FromMinutes(1020) + TimeSpan.FromSeconds(15), settings.Single(e => e.Type == SettingsChangeEventType.Flex).EventRelativeTime);
            var stop = session.EventLog.OfType<StateChangeEvent>().Last();
            // The time stamp reset the clock to 20 h, so the error transition's 60 s gives 20 h 60
            // s rather than counting on from 1020 minutes.
            Assert.Equal((StateChangeEventType.Disconnect, TimeSpan.FromHours(20) + TimeSpan.FromSeconds(60)), (stop.Type, stop.EventRelativeTime));
            Assert.Equal(stop.EventRelativeTime, session.Duration);
        }

        [Theory]
        [InlineData(59, false)]
        [InlineData(60, true)]
        [InlineData(3660, false)]
        public void PatientConnectionHoldsTimesFromItsStartUpToItsEnd(int secondsAfterStart, bool inside)
        {
            // The session connects at 60 s and, across a 600 s clock rollover, disconnects at 3660 s;
            // a waveform packet is accepted only inside that connection.
            var waveform = UdfLog.Periodic(2, (byte)FamilyTypes.XPAPFamily, 2, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, 7, UdfLog.Time(Start.AddSeconds(secondsAfterStart)), 1, 1, new (byte, int, byte)[] { (0, 2, 0) }, 0, 1, 2);

            // The waveform's session ID 7 matches V2Session(7, ...), which supplies the connection
            // it is checked against.
            var download = Decode(ConvertTests.V2Session(7, Start), waveform);

            var connection = Assert.Single(download.Sessions.Single().PatientConnections);
            Assert.Equal((Start.AddSeconds(60), TimeSpan.FromSeconds(3600)), (connection.ConnectionStart, connection.ConnectionDuration));
            // The three cases pin both bounds: 59 s is refused, 60 s (the connect) is accepted and
            // 3660 s (the disconnect) is refused, so a connection runs from its start inclusive to
            // its end exclusive.
            if (inside)
            {
                Assert.Empty(download.InvalidPackets);
            }
            else
            {
                var error = Assert.Single(Assert.Single(download.InvalidPackets).Errors);
                Assert.Equal(UDFParserErrorType.UDF_PERIODIC_OUTSIDE_OF_CONNECTION, error.ErrorType);
            }
        }

        [Fact]
        public void SecondSessionWithTheSameStartTimeIsRefused()
        {
            // Both sessions have the same start but IDs 1 and 2; the survivor is ID 1, so the
            // first in the log wins.
            var download = Decode(ConvertTests.V2Session(1, Start), ConvertTests.V2Session(2, Start));

            Assert.Equal(1u, download.Sessions.Single().SessionID);
            var refused = Assert.Single(download.InvalidPackets);
            var error = Assert.Single(refused.Errors);
            // The error's value is the clashing start time, boxed to object so the tuple compares
            // with Value.
            Assert.Equal((UDFParserErrorType.DuplicateTherapySession, (object)Start), (error.ErrorType, error.Value));
        }
    }
}
