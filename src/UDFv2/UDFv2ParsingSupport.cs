/*
 * Decodes the two-byte humidification field of UDFv2 events and appends periodic sample data to
 * channels. Two bit layouts are handled, one for sleep/ASV4 events and one for vent events, and
 * each checks every decoded setting against the MAX_ constants, throwing UdfException when a value
 * is out of range. Periodic packet validation passes straight to the UDFvN support routine.
 * AddDataToChannel either extends a wavelet that ends exactly where the new data starts or adds a
 * new wavelet.
 */
namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    using System.Collections.Generic;
    using CalveLin.TherapyDataContainers;
    using CalveLin.TherapyDataContainers.DataParsing.Common;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
    using CalveLin.TherapyDataContainers.Exception;
    using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
    using CalveLin.TherapyDataContainers.PTD;
    using CalveLin.TherapyDataContainers.PTD.Periodic;
    using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

    public static class UDFv2ParsingSupport
    {
        /// <summary>
        /// Inclusive upper limits for the decoded settings; a value above one of these raises
        /// UdfException.
        /// </summary>
        private const int MAX_HEATED_TUBE_SETTING = 5;
        private const int MAX_HUMIDITY_LEVEL_SETTING = 3;
        private const int MAX_HUMIDIFIER_SETTING = 5;
        /// <summary>
        /// The method index is bits 2–4 of the second byte. The heated tube setting is bits 0–1 of
        /// the second byte shifted up, plus bit 7 of the first byte. Example: first 0xB0, second
        /// 0x05 gives method index 1, tube setting (1&lt;&lt;1)+1 = 3, and humidity level
        /// (0xB0&gt;&gt;4)&amp;7 = 3.
        /// </summary>
        public static void ParseHeatedTubeHumidificationFieldForSleepAndASV4(DataEnumerator eventEnumerator, 
            RawEvent rawEvent, out HumidificationMethod humidificationMethod, 
            out int heatedTubeSetting, out int humidityLevelSetting, out int humidifierSetting)
        {
            // The value -1 marks "not decoded", so an index missing from the enum leaves it in
            // place and triggers the throw below.
            humidificationMethod = (HumidificationMethod)(-1);
            heatedTubeSetting = humidityLevelSetting = humidifierSetting = 0;
            byte firstByteOfField = eventEnumerator.TryGetNext();
            byte secondByteOfField = eventEnumerator.TryGetNext();
            int methodIndex = (secondByteOfField >> 2) & 0x07;
            if (System.Enum.IsDefined(typeof(HumidificationMethod), methodIndex))
                humidificationMethod = (HumidificationMethod)System.Enum.ToObject(typeof(HumidificationMethod), methodIndex);
            if (humidificationMethod == (HumidificationMethod)(-1))
                throw new UdfException("Bad Humidification method", UDFParserErrorType.BadHumidificationMethod,
                        humidificationMethod);
            // rawEvent may be null; when it is supplied, each decoded value is recorded before its
            // range check, so an out-of-range value is already in the raw event when the exception
            // is thrown.
            if (rawEvent != null)
                rawEvent.Data.Add("Humidification Method", humidificationMethod.ToString());

            if (humidificationMethod == HumidificationMethod.HeatedTube)
            {
                heatedTubeSetting = ((secondByteOfField & 0x03) << 1) + ((firstByteOfField >> 7) & 0x01);
                if (rawEvent != null)
                    rawEvent.Data.Add("Heated Tube Setting", heatedTubeSetting.ToString());

                if (heatedTubeSetting > MAX_HEATED_TUBE_SETTING)
                    throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.BadHeatedTubeSetting,
                            heatedTubeSetting);

                // When the tube setting is 0, the humidity level is forced to 0 whatever bits 4–6
                // of the first byte hold.
                if (heatedTubeSetting == 0)
                    humidityLevelSetting = 0;
                else
                    humidityLevelSetting = (firstByteOfField >> 4) & 0x07;
                if (rawEvent != null)
                    rawEvent.Data.Add("Humidity Level Setting", humidityLevelSetting.ToString());

                if (humidityLevelSetting > MAX_HUMIDITY_LEVEL_SETTING)
                    throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.BadHumidityLevelSetting,
                            humidityLevelSetting);
            }
            else if (humidificationMethod == HumidificationMethod.Off || humidificationMethod == HumidificationMethod.Passover)
            {
                // For Off and Passover, only the low three bits of the first byte count. Any other
                // defined method leaves all three settings at 0.
                humidifierSetting = firstByteOfField & 0x07;
                if (rawEvent != null)
                    rawEvent.Data.Add("Humidifier Setting", humidifierSetting.ToString());
                if (humidifierSetting > MAX_HUMIDIFIER_SETTING)
                    throw new UdfException("Bad Humidifier setting", UDFParserErrorType.BadHumidifierSetting,
                            humidifierSetting);
            }
        }

        /// <summary>
        /// This is the vent layout, and it records no raw event. The method index is bits 3–5 of
        /// the second byte, the tube setting is bits 0–2 of the second byte, and the humidity level
        /// is bits 5–7 of the first byte. Example: second 0x0A and first 0x40 give method 1, tube 2
        /// and humidity 2.
        /// </summary>
        public static void ExtractHeatedTubeHimidificationFieldForVent(DataEnumerator eventEnumerator, 
            out HumidificationMethod humidificationMethod, out int heatedTubeSetting, out int humidityLevelSetting, out int humidifierSetting)
        {
            humidificationMethod = (HumidificationMethod)(-1);
            heatedTubeSetting = humidityLevelSetting = humidifierSetting = 0;
            byte firstByteOfField = eventEnumerator.TryGetNext();
            byte secondByteOfField = eventEnumerator.TryGetNext();
            int methodIndex = (secondByteOfField >> 3) & 0x07;
            if (System.Enum.IsDefined(typeof(HumidificationMethod), methodIndex))
                humidificationMethod = (HumidificationMethod)System.Enum.ToObject(typeof(HumidificationMethod), methodIndex);
            if (humidificationMethod == (HumidificationMethod)(-1))
                throw new UdfException("Bad Humidification method", UDFParserErrorType.BadHumidificationMethod,
                        humidificationMethod);

            if (humidificationMethod == HumidificationMethod.HeatedTube)
            {
                heatedTubeSetting = secondByteOfField & 0x07;
                if (heatedTubeSetting > MAX_HEATED_TUBE_SETTING)
                    throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.BadHeatedTubeSetting,
                            heatedTubeSetting);

                if (heatedTubeSetting == 0)
                    humidityLevelSetting = 0;
                else
                    humidityLevelSetting = (firstByteOfField >> 5) & 0x07;
                if (humidityLevelSetting > MAX_HUMIDITY_LEVEL_SETTING)
                    throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.BadHumidityLevelSetting,
                            humidityLevelSetting);
            }
            else if (humidificationMethod == HumidificationMethod.Off || humidificationMethod == HumidificationMethod.Passover)
            {
                humidifierSetting = firstByteOfField & 0x07;
                if (humidifierSetting > MAX_HUMIDIFIER_SETTING)
                    throw new UdfException("Bad Humidifier setting", UDFParserErrorType.BadHumidifierSetting,
                            humidifierSetting);
            }
        }

        /// <summary>
        /// Parser basic validations
        /// </summary>
        /// <param name="packet">periodic packet</param>
        /// <param name="session">Therapy session</param>
        /// <param name="insistOnActiveConnection">Insist on Active Connection</param>
        /// <param name="numberOfOverflowRecordsAllowed">Number of Overflow Records Allowed</param>
        /// <param name="expectedMaxNumberOfChannels">Expected Max Number of Channels</param>
        /// <param name="expectedSampleSizePerChannel">Expected Sample Size Per Channel</param>
        public static void ValidatePeriodicPacket(UDFv2PeriodicPacket packet, TherapySession session, bool insistOnActiveConnection, int numberOfOverflowRecordsAllowed, uint expectedMaxNumberOfChannels, uint[] expectedSampleSizePerChannel)
        {
            // Adds no UDFv2-specific checks; all rules are applied by the UDFvN implementation.
            UDFvNParsingSupport.ValidatePeriodicPacket(packet, session, insistOnActiveConnection, numberOfOverflowRecordsAllowed, expectedMaxNumberOfChannels, expectedSampleSizePerChannel);
        }

        /// <summary>
        /// Wavelets are scanned in the order WaveLets.Values yields them. The first one that ends
        /// exactly at dataStartTime is extended. Example: a wavelet starting at 10:00:00 and
        /// lasting 30 s takes data stamped 10:00:30, while data stamped 10:00:20 would raise an
        /// overlap error.
        /// </summary>
        public static void AddDataToChannel(List<byte> data, bool dataIsSigned, System.DateTime dataStartTime,
            PeriodicChannel channel)
        {
            PeriodicWavelet existingWavelet = null;
            foreach (PeriodicWavelet w in channel.WaveLets.Values)
            {
                if (dataStartTime == w.Start + channel.DurationOfWavelet(w))
                {
                    existingWavelet = w;
                    break;
                }
                // This check is reached only for wavelets scanned before a match. Data starting
                // inside or before such a wavelet's end is treated as overlapping.
                if (dataStartTime < w.Start + channel.DurationOfWavelet(w))
                    throw new UdfException("Two periodic packets overlap in time",
                        UDFParserErrorType.TwoPacketOverlap, dataStartTime);
            }

            if (existingWavelet != null)
                existingWavelet.AddData(data, dataIsSigned);
            else
            {
                // When no wavelet ends at dataStartTime, a new one is started. An
                // ArgumentException from channel.Add is reported as a same-timestamp error.
                try
                {
                    channel.Add(new PeriodicWavelet(dataStartTime, data, dataIsSigned));
                }
                catch (System.ArgumentException)
                {
                    throw new UdfException("Two periodic packets with same timestamp", UDFParserErrorType.NoPeriodicTimestamps,
                        dataStartTime);
                }
            }
        }
    }
}
