/*
 * Decodes the UDFv3-specific parts of a download: a two-byte humidification field read from an
 * event enumerator, and periodic packets. The humidification parser takes the method from the
 * first byte, then reads settings from the second byte for a heated tube or from the first byte
 * for reservoir humidifiers, and rejects out-of-range values. The periodic-packet path builds a
 * validation-information object, deriving per-channel sample sizes from the packet's channel
 * descriptors, and passes the packet, session and download to the shared UDFvN parser.
 */
using System;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
   /// <summary>
   /// This class contains the parsing routines for the UDFv3 specific events and packet formats
   /// </summary>
   public static class UDFv3ParsingSupport
   {
      #region UDF v3 Event Parsers

      /// <summary>
      /// This parser decodes the fields in the UDFv3 Events that message Humidification information
      /// </summary>
      public static void ParseHeatedTubeHumidificationField(DataEnumerator eventEnumerator,
                                                            RawEvent rawEvent,
                                                            out HumidificationMethod humidificationMethod,
                                                            out int heatedTubeSetting,
                                                            out int humidityLevelSetting,
                                                            out int humidifierSetting)
      {
         humidificationMethod = HumidificationMethod.Unknown;
         // Outputs start at Unknown and zero, so any setting that does not belong to the decoded
         // method stays zero on return.
         heatedTubeSetting = humidityLevelSetting = humidifierSetting = 0;
         byte humidificationField = eventEnumerator.TryGetNext();
         byte kindOfHumidifierFieldAfterExpansion;
         // Both bytes are consumed up front, so the second byte is read even for reservoir
         // humidifiers, which never use it.
         byte heatedTubeAndReservoirHumiditySetting = eventEnumerator.TryGetNext();
         // Bits 7..5 of the first byte give the method; for example, 0x5C gives (0x5C & 0xE0) >> 5
         // = 0x40 >> 5 = 2.
         int humidificationMethodAsInt = (humidificationField & (0x07 << 5)) >> 5;
         // An undefined value leaves the method at Unknown, and the check below rejects it, as it
         // does a value that maps to Unknown itself.
         if (Enum.IsDefined(typeof(HumidificationMethod), humidificationMethodAsInt))
         {
            humidificationMethod = (HumidificationMethod)Enum.ToObject(typeof(HumidificationMethod), humidificationMethodAsInt);
         }
         if (HumidificationMethod.Unknown == humidificationMethod)
         {
            throw new UdfException("Bad Humidification method", UDFParserErrorType.ErrorParsingHumidificationField, humidificationMethod);
         }
         // The raw event is optional. When it is present, each decoded value is recorded before
         // its range check, so a value that is then rejected still appears in the event data.
         if (rawEvent != null)
         {
            rawEvent.Data.Add("Humidification Method", humidificationMethod.ToString());
         }
         // A defined method that none of these cases lists leaves all three settings at zero and
         // raises no error.
         switch (humidificationMethod)
         {
            case HumidificationMethod.HeatedTube:  // 2 - Heated tube only
               // Bits 7..5 of the second byte give the tube setting and bits 4..2 give the
               // humidity level; for example, 0x94 gives a tube setting of 0x80 >> 5 = 4 and a
               // level of 0x14 >> 2 = 5. Three bits could hold up to 7, but only 0 to 5 are
               // accepted.
               heatedTubeSetting = ((int)heatedTubeAndReservoirHumiditySetting & (0x07 << 5)) >> 5;
               if (rawEvent != null)
               {
                  rawEvent.Data.Add("Heated Tube Setting", heatedTubeSetting.ToString());
               }
               if (heatedTubeSetting > 5)
               {
                  throw new UdfException("Bad Heated Tube setting", UDFParserErrorType.InvalidHeatedTubeSetting, heatedTubeSetting);
               }
               humidityLevelSetting = ((int)heatedTubeAndReservoirHumiditySetting & (0x07 << 2)) >> 2;
               if (rawEvent != null)
               {
                  rawEvent.Data.Add("Humidity Level Setting", humidityLevelSetting.ToString());
               }
               if (humidityLevelSetting > 5)
               {
                  throw new UdfException("Bad Humidity Level setting", UDFParserErrorType.InvalidHumidityLevelSetting, humidityLevelSetting);
               }
               break;

            case HumidificationMethod.InlineReservoirPassOver:  // 0 - Humidifier
            case HumidificationMethod.ExternalReservoirBubbleThrough:  // 1 - Humidifier
               // Reservoir humidifiers take their setting from bits 4..2 of the same first byte
               // that carried the method; for example, 0x2C gives method (0x20 >> 5) = 1 and
               // setting (0x0C >> 2) = 3.
               kindOfHumidifierFieldAfterExpansion = humidificationField;
               humidifierSetting = ((int)kindOfHumidifierFieldAfterExpansion & (0x07 << 2)) >> 2;
               if (rawEvent != null)
               {
                  rawEvent.Data.Add("Humidifier Setting", humidifierSetting.ToString());
               }
               if (humidifierSetting > 5)
               {
                  throw new UdfException("Bad Humidifier setting", UDFParserErrorType.InvalidHumidifierSetting, humidifierSetting);
               }
               break;
         }
      }
      #endregion

      #region UDF v3 Packet Parsers

      /// <summary>
      /// This parser routine parses periodic packets for UDFv3
      /// </summary>
      public static void ParsePeriodicPacket(UDFv3PeriodicPacket packet,
                                             TherapySession session,
                                             UDFDownload udfDownload)
      {
         // Allows up to two overflow records, requires an active connection and caps the channel
         // count at the packet's own NumberOfChannels.
         UDFvNParsingSupport.PeriodicPacketValidationInformtion validationInfo = new UDFvNParsingSupport.PeriodicPacketValidationInformtion();
         validationInfo.NumberOfoverflowRecordsAllowed = 2;
         validationInfo.InsistOnActiveConnection = true;
         validationInfo.ExpectedMaxNumberOfChannels = packet.NumberOfChannels;

         // The array is sized from the descriptor count, which is checked separately from
         // NumberOfChannels.
         validationInfo.ExpectedSampleSizePerChannel = new uint[packet.ChannelDescriptors.Count];
         for (int channelIndex = 0; channelIndex < packet.ChannelDescriptors.Count; channelIndex++)
         {
            UDFvNPeriodicPacket.ChannelDescriptor channelDescriptor = packet.ChannelDescriptors[channelIndex];
            // Sample sizes are in whole bytes: 16 bits per sample gives 2, while a width such as
            // 12 throws NotImplementedException rather than a UdfException.
            if ((channelDescriptor.BitsPerSample % 8) == 0)
            {
               validationInfo.ExpectedSampleSizePerChannel[channelIndex] = packet.ChannelDescriptors[channelIndex].BitsPerSample / 8;
            }
            else
            {
               throw new NotImplementedException("Periodic packet's bits per sample is not multiple of 8, which is not supported currently");
            }
         }

         // Validation and sample decoding both happen inside the shared routine, driven by the
         // limits set above.
         UDFvNParsingSupport.ParsePeriodicPacket(packet, session, udfDownload, validationInfo);
      }

      /// <summary>
      /// This function validates the UDFvN general packet header
      /// </summary>
      /// <param name="packet">The packet object to be validated</param>
      /// <param name="session">The session to which the packet belongs</param>
      /// <param name="insistOnActiveConnection">Specifies whether 0x00 or 0x11 is expected in the connect flag</param>
      /// <param name="numberOfOverflowRecordsAllowed">Specifies the max number of overflow records allowed</param>
      /// <param name="expectedMaxNumberOfChannels">The max number of channels for validation</param>
      /// <param name="expectedSampleSizePerChannel">The expected sample size per channel for validation</param>
      public static void ValidatePeriodicPacket(UDFv3PeriodicPacket packet, TherapySession session, Boolean insistOnActiveConnection,
                                                             int numberOfOverflowRecordsAllowed, uint expectedMaxNumberOfChannels, uint[] expectedSampleSizePerChannel)
      {
         // Passes straight through to the UDFvN validator, taking the limits as separate arguments
         // instead of the information object.
         UDFvNParsingSupport.ValidatePeriodicPacket(packet, session, insistOnActiveConnection, numberOfOverflowRecordsAllowed, expectedMaxNumberOfChannels, expectedSampleSizePerChannel);
      }
      #endregion
   }
}
