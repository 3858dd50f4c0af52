/*
 * Turns one periodic sensor packet into per-channel sample bytes and appends them to the session's
 * periodic channels. ParsePeriodicPacket first works out a whole-byte width for each channel from
 * its bit width and validates the packet with those widths. It then builds one ParsedResult per
 * channel descriptor, either reusing the download's channel of that type or creating one whose
 * range comes from SensorParserConfig. Finally it walks the payload record by record and channel
 * by channel, keeps one byte per sample, and hands each channel's bytes to AddDataToChannel with
 * the packet timestamp.
 */
using System;
using System.Collections.Generic;
using Encore;
using Encore.Utilities;

using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFvN
{
   /// <summary>
   /// This class contains the parsing routines for UDFvN periodic packets
   /// </summary>
   public class SensorFamilyFCvNParser
   {
        /// <summary>
        /// this enum is used to translate the UDF codes into readable channel types.
        /// </summary>
        public enum SensorPeriodicChannelTypes
        {
            HeartRate = 0,
            O2Saturation = 0x01,
            /// <summary>
            /// Any channel code not listed above is mapped to this value by ParsedResult.
            /// </summary>
            Invalid = 0xff
        }

        /// <summary>
        /// This class is used to store information about channels coming from the sensor.
        /// </summary>
        public class SensorParserConfig
        {
            /// <summary>
            /// stores a list of channels the parser will need to process.
            /// </summary>
            public Dictionary<SensorPeriodicChannelTypes, ChannelConfig> Channels = new Dictionary<SensorPeriodicChannelTypes, ChannelConfig>();

            /// <summary>
            /// With no entries in Channels, every new channel is created without range limits and
            /// with its code reset to 0xff.
            /// </summary>
            public SensorParserConfig()
            {
            }

            public SensorParserConfig(Dictionary<SensorPeriodicChannelTypes, ChannelConfig> channels)
            {
                // Keeps a reference to the caller's dictionary, so later changes to it are seen by
                // the parser.
                Channels = channels;
            }


            /// <summary>
            /// struct with information about a channel.
            /// </summary>
            public struct ChannelConfig
            {
                /// <summary>
                /// channel index
                /// </summary>
                public int ChannelIndex;
                /// <summary>
                /// minimum
                /// </summary>
                public uint min;
                /// <summary>
                /// maximum
                /// </summary>
                public uint max;
            }

        }

        #region UDFvN Packet Parsers

        /// <summary>
        /// Local class to store the data while processing it.
        /// </summary>
        private class ParsedResult
        {
            public PeriodicChannelTypes PeriodicChannelType { get; private set; }

            public SensorPeriodicChannelTypes SensorPeriodicChannelType { get; private set; }
            
            private UInt32 _periodicChannelCode = 0;

            public UInt32 PeriodicChannelCode
            {
                get
                {
                    return _periodicChannelCode;
                }
                set 
                {
                    _periodicChannelCode = value;
                    // Codes 0, 1 and 0xff are defined; any other code, such as 5, becomes Invalid.
                    if (Enum.IsDefined(typeof(SensorPeriodicChannelTypes), (int)value))
                    {
                        SensorPeriodicChannelType = (SensorPeriodicChannelTypes)(int)value;
                    }
                    else
                    {
                        SensorPeriodicChannelType = SensorPeriodicChannelTypes.Invalid;
                    }
                    try
                    {
                        // PeriodicChannelType is matched by member name, so code 1 yields the
                        // PeriodicChannelTypes member named O2Saturation.
                        PeriodicChannelType = (PeriodicChannelTypes) Enum.Parse(typeof (PeriodicChannelTypes), 
                                                                                Enum.GetName(typeof (SensorPeriodicChannelTypes), 
                                                                                             SensorPeriodicChannelType));
                    }
                    catch (ArgumentNullException)
                    {
                       // When no name is returned, the type falls back to the raw value 0xff.
                       PeriodicChannelType = (PeriodicChannelTypes) 0xff;
                    }
                }
            }
            public PeriodicChannel Channel { get; set; }
            public UInt32 SamplesPerDataRecord { get; set; }
            public UInt32 SampleSize { get; set; }
            public List<Byte> Data = new List<Byte>();
        }

        /// <summary>
        /// This parser routine parses periodic packets for UDFvN
        /// </summary>
        public static void ParsePeriodicPacket(UDFvNPeriodicPacket packet,
                                               TherapySession session,
                                               UDFDownload udfDownload,
                                               SensorParserConfig sensorParserConfig)
        {
         UInt32[] expectedSampleSizePerChannel = new UInt32[packet.NumberOfChannels];
         //calculate byte sizes per channel (as UInt32 can only hold bytes)
         for(int i=0; i<packet.NumberOfChannels; i++)
         {
            // Whole bytes are needed because samples are read from the payload a byte at a time.
            expectedSampleSizePerChannel[i] =  packet.ChannelDescriptors[i].BitsPerSample / 8;
            //exceptions are special: some packets contain more bits than necessary. 
            //Round it up in this case to prevent UDF validation to fail.
            Boolean bRoundingUp = (packet.ChannelDescriptors[i].BitsPerSample % 8) != 0;
            // For example, 12 bits gives 12 / 8 = 1 byte plus 1 for the remainder of 4, so 2
            // bytes; 8 bits stays at 1.
            expectedSampleSizePerChannel[i] += bRoundingUp ? 1u : 0u;
         }

         // Validation uses the rounded byte widths and runs before any channel or download state
         // is changed.
         UDFvNParsingSupport.ValidatePeriodicPacket(packet, session, false, 1, packet.NumberOfChannels, expectedSampleSizePerChannel);

         if (packet.NumberOfDataRecords == 0)
         {
            // An empty packet leaves the channel sets and HasPeriodicData untouched.
            return;
         }

         List<Channel> channels;
         // The channel list is created the first time a session is seen, so later packets for that
         // session add to the same list.
         if(!udfDownload.ChannelSets.TryGetValue(session.SessionID, out channels))
         {
            channels = new List<Channel>();
            udfDownload.ChannelSets.Add(session.SessionID, channels);
         }

         List<ParsedResult> parsedResults = new List<ParsedResult>();
         foreach(UDFvNPeriodicPacket.ChannelDescriptor channelDesc in packet.ChannelDescriptors)
         {
            ParsedResult parsedResult = new ParsedResult();

            parsedResult.PeriodicChannelCode = channelDesc.ChannelTypeCode;
            parsedResult.SamplesPerDataRecord = channelDesc.SamplesPerDataRecord;
            // parsedResults.Count equals the current descriptor's position, because exactly one
            // result is added per loop pass.
            parsedResult.SampleSize = expectedSampleSizePerChannel[parsedResults.Count];

            // Reusing an existing channel of this type makes repeated packets append to one
            // channel.
            parsedResult.Channel = udfDownload.FindPeriodicChannel(session.SessionID, parsedResult.PeriodicChannelType);
            SensorParserConfig.ChannelConfig channelConfig = new SensorParserConfig.ChannelConfig();
            bool isConfigurationForUnknownChannelsAvailable = true;
            try
            {
                channelConfig = sensorParserConfig.Channels[parsedResult.SensorPeriodicChannelType];
            }
            catch (KeyNotFoundException)
            {
                // This covers any channel type without an entry in the configuration.
                isConfigurationForUnknownChannelsAvailable = false;
            }
            if (null == parsedResult.Channel)
            {
               // Interval in milliseconds per sample; for example 2 seconds and 4 samples give
               // 2000 / 4 = 500, and uint division truncates 1000 / 3 to 333.
               UInt32 channelRecordInterval = (packet.SecondsPerDataRecord * 1000) / parsedResult.SamplesPerDataRecord;
               PeriodicChannelInfo channelInfo;
               if (isConfigurationForUnknownChannelsAvailable)
               {
                   channelInfo = new PeriodicChannelInfo
                       (channelRecordInterval, parsedResult.PeriodicChannelType, channelConfig.min, channelConfig.max);
               }
               else
               {
                   channelInfo = new PeriodicChannelInfo
                       (channelRecordInterval, parsedResult.PeriodicChannelType, long.MinValue, long.MaxValue);
                   // Setting the code again runs the setter, so this result now reports the
                   // Invalid sensor type; the channel has already been built with the earlier
                   // type.
                   parsedResult.PeriodicChannelCode = 0xff;
               }
               parsedResult.Channel = new PeriodicChannel(channelInfo);
               channels.Add(parsedResult.Channel);
            }

            parsedResults.Add(parsedResult);
         }

         // Running byte offset into RawUDFData; the payload is ordered by record, then by channel
         // in descriptor order, then by sample.
         int CachedDataStart = packet.PayloadStart;
         for (int dataRecordIndex = 0; dataRecordIndex < packet.NumberOfDataRecords; dataRecordIndex++)
         {
            foreach (ParsedResult parsedResult in parsedResults)
            {
               for (int i = 0; i < parsedResult.SamplesPerDataRecord; i++)
               {
                  // A sample wider than a byte is big-endian, so its byte-wide value is its last byte.
                  CachedDataStart += (int)parsedResult.SampleSize - 1;
                  // With SampleSize 2 and an offset of 10, this reads byte 11 and the next line
                  // moves on to 12, so each sample advances the offset by exactly SampleSize.
                  parsedResult.Data.Add(packet.RawUDFData[CachedDataStart]);
                  CachedDataStart += 1;
               }
            }
         }

         // One timestamp, taken from the packet, is used for the data of every channel.
         DateTime packetTimeStamp = Conversions.CtimeStructureToDateTime(packet.TimeStamp);
         foreach (ParsedResult parsedResult in parsedResults)
         {
            UDFvNParsingSupport.AddDataToChannel(parsedResult.Data, false, packetTimeStamp, parsedResult.Channel);
         }
         // Set only after data from at least one record has been added.
         session.HasPeriodicData = true;
      }

      
      #endregion
   }

}
