/*
 * Builds a fixed configuration for two channels, heart rate and oxygen saturation, and hands
 * periodic packet decoding to the shared SensorFamilyFCvNParser along with that configuration. A
 * static initializer creates the configuration once, so it is ready before the first call to
 * ParsePeriodicPacket.
 */
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.Common;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.SensorFamily
{
    /// <summary>
    ///   Parsers needed to interpret the SensorFamilyC1 msgs.
    /// </summary>
    public static class SensorFamilyFC1Parser
    {
        /// <summary>
        /// Initialized once when the class is first used; every ParsePeriodicPacket call passes
        /// this same instance rather than building a new one per packet.
        /// </summary>
        public static readonly SensorFamilyFCvNParser.SensorParserConfig sensorParserConfig = buildConfig();

        /// <summary>
        ///   Parses the periodic sensor data
        /// </summary>
        /// <param name="packet"> The periodic packet </param>
        /// <param name="session"> The therapy session </param>
        /// <param name="udfDownload"> The downlaod container </param>
        public static void ParsePeriodicPacket(UDFv3PeriodicPacket packet, TherapySession session, UDFDownload udfDownload)
        {
            // All decoding happens in the shared parser; this class only supplies which channels
            // exist and their bounds.
            SensorFamilyFCvNParser.ParsePeriodicPacket(packet, session, udfDownload, sensorParserConfig);
        }

        private static SensorFamilyFCvNParser.SensorParserConfig buildConfig()
        {
            SensorFamilyFCvNParser.SensorParserConfig config = new SensorFamilyFCvNParser.SensorParserConfig();

            // HR channel definition
            SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig hrChannelConfig = new SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig();
            // Heart rate is mapped to channel index 0 here, and oxygen saturation to index 1
            // below.
            hrChannelConfig.ChannelIndex = 0;
            // The bounds 0 to 255 cover the full range of one unsigned byte.
            hrChannelConfig.max = 255;
            hrChannelConfig.min = 0;
            config.Channels.Add(SensorFamilyFCvNParser.SensorPeriodicChannelTypes.HeartRate, hrChannelConfig);

            //Sp02 channel definition
            SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig sp02ChannelConfig = new SensorFamilyFCvNParser.SensorParserConfig.ChannelConfig();
            sp02ChannelConfig.ChannelIndex = 1;
            sp02ChannelConfig.max = 255;
            sp02ChannelConfig.min = 0;
            config.Channels.Add(SensorFamilyFCvNParser.SensorPeriodicChannelTypes.O2Saturation, sp02ChannelConfig);

            return config;
        }
    }
}
