/*
 * Checks that version 3 sensor-family periodic packets decode into session 1's heart rate and
 * oxygen saturation channels when they follow an XPAP super compliance packet built by
 * UDFv3XpapLogTests.Session. Every test frames its packets with UdfLog, decodes them with
 * UnifiedDeviceDataFormatFactory(3).Create, and then inspects InvalidPackets and the channels'
 * wavelets. Start is shared with the XPAP tests so session and sensor time stamps use one base.
 */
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
    /// Version 3 sensor logs (FCV 1) beside an XPAP FCV 6 session.
    /// </summary>
    public class UDFv3SensorLogTests
    {
        /// <summary>
        /// Sensor offsets are seconds from this session start. The session runs to 3720 s, so 60 s
        /// and 600 s fall inside it and -10 s falls before it.
        /// </summary>
        private static readonly DateTime Start = UDFv3XpapLogTests.Start1;

        /// <summary>
        /// Two one-second records of heart rate (channel code 0) and oxygen saturation (code 1),
        /// one 8-bit sample each per record, interleaved as the records hold them.
        /// </summary>
        private static byte[] Sensor(int secondsFromStart, params byte[] samples)
        {
            // The literal 0 before the samples is the compression scheme, not a sample. Two
            // records of two 8-bit samples each make a valid payload of 4 bytes.
            return UdfLog.Periodic(3, (byte)FamilyTypes.SensorFamily, 1, (byte)SessionPacketLogs.UdfLogTypeSensor, 1, UdfLog.Time(Start.AddSeconds(secondsFromStart)), 2, 1, new (byte, int, byte)[] { (0, 1, 8), (1, 1, 8) }, 0, samples);
        }

        [Fact]
        public void TwoSensorPacketsFillTheSessionChannelsWithTheirSamples()
        {
            // The packets at 60 s and 62 s each span two one-second records. The second therefore
            // starts where the first ends, and the test expects one joined wavelet per channel.
            var log = UdfLog.Log(UDFv3XpapLogTests.Session(1, Start), Sensor(60, 60, 97, 61, 96), Sensor(62, 62, 95, 63, 94));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(log);

            Assert.Empty(download.InvalidPackets);
            Assert.True(download.FindSession(1).HasPeriodicData);
            Assert.Equal(2, download.ChannelSets[1].Count);
            var heartRate = download.FindPeriodicChannel(1, PeriodicChannelTypes.HeartRate);
            // One sample per one-second record gives a period of 1000 ms.
            Assert.Equal(1000u, heartRate.ChannelInfo.SamplePeriod);
            var wavelet = Assert.Single(heartRate.WaveLets.Values);
            Assert.Equal(Start.AddSeconds(60), wavelet.Start);
            Assert.Equal(new[] { 60, 61, 62, 63 }, wavelet.Samples);
            Assert.Equal(new[] { 97, 96, 95, 94 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.O2Saturation).WaveLets.Values).Samples);
        }

        [Fact]
        public void SixteenBitHeartRateSamplesKeepTheOxygenSaturationSamplesAligned()
        {
            // Each record holds a two-byte heart rate sample, then a one-byte saturation sample.
            var sensor = UdfLog.Periodic(3, (byte)FamilyTypes.SensorFamily, 1, (byte)SessionPacketLogs.UdfLogTypeSensor, 1, UdfLog.Time(Start.AddSeconds(60)), 2, 1, new (byte, int, byte)[] { (0, 1, 16), (1, 1, 8) }, 0, 0, 60, 97, 0, 61, 96);

            // After compression byte 0, the payload 0, 60, 97, 0, 61, 96 reads as heart rate
            // 0x003C = 60 and saturation 97, then 61 and 96. If the heart rate were read as 8-bit,
            // the saturation samples would shift.
            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(UdfLog.Log(UDFv3XpapLogTests.Session(1, Start), sensor));

            Assert.Empty(download.InvalidPackets);
            Assert.Equal(new[] { 60, 61 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.HeartRate).WaveLets.Values).Samples);
            Assert.Equal(new[] { 97, 96 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.O2Saturation).WaveLets.Values).Samples);
        }

        [Theory]
        [InlineData(-10, 4, UDFParserErrorType.BeforeSession)]
        [InlineData(600, 3, UDFParserErrorType.UnexpectedNumberOfPeriodicSamples)]
        public void SensorPacketThatFailsValidationIsInvalidWithItsErrorWhileTheRestDecode(int secondsFromStart, int payloadLength, UDFParserErrorType error)
        {
            // At -10 s the 4-byte payload has the right size, so only the time fails. At 600 s the
            // time is valid but 3 bytes cannot fill two records. In both cases the bad packet
            // comes first, and the valid one after it must still decode.
            var log = UdfLog.Log(UDFv3XpapLogTests.Session(1, Start), Sensor(secondsFromStart, new byte[payloadLength]), Sensor(60, 60, 97, 61, 96));

            var download = (UDFDownload)new UnifiedDeviceDataFormatFactory(3).Create(log);

            var invalid = Assert.Single(download.InvalidPackets);
            Assert.Equal(error, Assert.Single(invalid.Errors).ErrorType);
            Assert.Equal(new[] { 60, 61 }, Assert.Single(download.FindPeriodicChannel(1, PeriodicChannelTypes.HeartRate).WaveLets.Values).Samples);
        }
    }
}
