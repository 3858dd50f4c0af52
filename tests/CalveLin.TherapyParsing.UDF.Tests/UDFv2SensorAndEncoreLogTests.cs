using System;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 2 sensor logs (FCV 0) beside an XPAP session, and error logs of the Encore family
    /// (FCV 0).
    /// </summary>
    public class UDFv2SensorAndEncoreLogTests
    {
        private static readonly DateTime Start = ConvertTests.Start;

        /// <summary>
        /// Two one-second records of heart rate (channel code 0) and oxygen saturation (code 1),
        /// one sample each, starting a minute into the session.
        /// </summary>
        private static byte[] Sensor(uint sessionId)
        {
            return UdfLog.Periodic(2, (byte)FamilyTypes.SensorFamily, 0, (byte)SessionPacketLogs.UdfLogTypeSensor, sessionId, UdfLog.Time(Start.AddSeconds(60)), 2, 1, new (byte, int, byte)[] { (0, 1, 8), (1, 1, 8) }, 0, 60, 97, 61, 96);
        }

        /// <summary>An Encore FCV 0 error log: one record of ID, time, data length and data.</summary>
        private static byte[] ErrorLog(byte id, DateTime time, params byte[] data)
        {
            var record = UdfLog.Log(new[] { id }, UdfLog.Be32(UdfLog.Time(time)), UdfLog.Be32((uint)data.Length), data);
            return UdfLog.V2Event((byte)FamilyTypes.EncoreFamily, 0, (byte)SessionPacketLogs.UdfLogTypeErrors, 0, UdfLog.Time(time), record);
        }

        [Fact]
        public void SensorLogFillsTheSessionChannelsWithItsSamples()
        {
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(UdfLog.Log(ConvertTests.V2Session(1, Start), Sensor(1)));

            Assert.Empty(download.InvalidPackets);
            Assert.True(download.FindSession(1).HasPeriodicData);
            Assert.Equal(2, download.ChannelSets[1].Count);
            var heartRate = Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.HeartRate).WaveLets.Values);
            Assert.Equal(Start.AddSeconds(60), heartRate.Start);
            Assert.Equal(new[] { 60, 61 }, heartRate.Samples);
            var saturation = Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.O2Saturation).WaveLets.Values);
            Assert.Equal(new[] { 97, 96 }, saturation.Samples);
        }

        [Fact]
        public void SensorPacketForASessionNotInTheDownloadIsInvalidWithNonExistentSession()
        {
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(UdfLog.Log(ConvertTests.V2Session(1, Start), Sensor(2)));

            var invalid = Assert.Single(download.InvalidPackets);
            Assert.Equal(UDFParserErrorType.NonExistentSession, Assert.Single(invalid.Errors).ErrorType);
            Assert.Single(download.Sessions);
            Assert.False(download.ChannelSets.ContainsKey(2));
        }

        /// <summary>
        /// EncoreFC0ErrorIDs defines no ID (src/ names none), so every record of this error log
        /// is refused.
        /// </summary>
        [Fact]
        public void EncoreErrorRecordWithAnUndefinedIdIsInvalidWithUnrecognizedEventWhileTheRestDecode()
        {
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(2).Create(UdfLog.Log(ConvertTests.V2Session(1, Start), ErrorLog(0x01, Start.AddMinutes(30), 0xAB), Sensor(1)));

            var invalid = Assert.Single(download.InvalidPackets);
            Assert.Equal((FamilyTypes.EncoreFamily, UDFParserErrorType.UnrecognizedEvent), (invalid.Family, Assert.Single(invalid.Errors).ErrorType));
            Assert.Empty(download.DeviceDiagnostics);
            Assert.Single(download.Sessions);
            Assert.Equal(2, download.ChannelSets[1].Count);
        }
    }
}
