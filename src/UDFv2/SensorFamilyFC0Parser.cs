/*
 * Maps the FC0 sensor family onto the shared family FC parser by supplying a two-channel
 * configuration. Heart rate sits at channel index 0 and O2 saturation at index 1, each bounded to
 * 0–255, and every periodic packet is handed to SensorFamilyFCvNParser together with that
 * configuration.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    using CalveLin.TherapyDataContainers;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Periodic;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

    public static class SensorFamilyFC0Parser
    {

        /// <summary>
        /// Built once, when the class is first initialised, and reused for every packet this class
        /// parses.
        /// </summary>
        public static readonly SensorFamilyFCvNParser.SensorParserConfig sensorParserConfig = buildConfig();

        /// <summary>
        /// Adds no logic of its own: packet decoding, validation and storage into the session are
        /// done by the generic parser, steered by sensorParserConfig.
        /// </summary>
        public static void ParsePeriodicPacket(UDFv2PeriodicPacket packet, TherapySession session, UDFDownload udfDownload)
        {
            SensorFamilyFCvNParser.ParsePeriodicPacket(packet, session, udfDownload, sensorParserConfig);
        }


        /// <summary>
        /// Registers two channel entries keyed by channel type, each with a range of 0 to 255.
        /// </summary>
        private static SensorFamilyFCvNParser.SensorParserConfig buildConfig() {
            var sensorParserConfig = new SensorFamilyFCvNParser.SensorParserConfig();
            SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig config = new SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig();

            config.ChannelIndex = 0;
            config.max = 255;
            config.min = 0;
            sensorParserConfig.Channels.Add(SensorFamilyFCvNParser.SensorPeriodicChannelTypes.HeartRate, config);

            config.ChannelIndex = 1;
            config.max = 255;
            config.min = 0;
            sensorParserConfig.Channels.Add(SensorFamilyFCvNParser.SensorPeriodicChannelTypes.O2Saturation, config);

            return sensorParserConfig;
        }

    }
}
