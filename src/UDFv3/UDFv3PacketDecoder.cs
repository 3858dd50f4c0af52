/*
 * Turns raw version 3 UDF packet bytes into typed packet objects for six packet kinds: event,
 * periodic, and get/set config request and response. Each public decoder builds its packet and
 * passes it to UDFvNPacketDecoder.DecodeCommonPacketHeaderFields. It then stores the raw bytes and
 * reads the type-specific fields at fixed or computed offsets. Finally it compares the recorded
 * header BCC, and the CRC-32 where there is one, against the computed values. Mismatches and
 * unknown codes are added to the packet with AddError, and decoding carries on; the event decoder
 * throws only for a repeated event ID. All multi-byte reads go through one shared static
 * ByteManipulator.
 */
using System;
using System.Collections.Generic;

using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.UDF;

using ConfigStatus = CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3.UDFv3ConfigStatusType;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3
{
    public static class UDFv3PacketDecoder
    {
        /// <summary>
        /// A single static instance, built with true, serves every two- and four-byte read in all
        /// the decoders below.
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Byte offsets inside an event packet. SessionID covers bytes 7 to 10 and Timestamp covers
        /// 11 to 14. Byte 15 holds the dictionary entry count, and the entries start at 16 as
        /// ID/size byte pairs.
        /// </summary>
        private struct EventPacketIndices
        {
            public const int LogID = 6;
            public const int SessionID = 7;
            public const int Timestamp = 11;
            public const int NumberOfDictionaryEntries = 15;
            public const int FirstEventId = 16;
            public const int FirstEventSize = 17;
        }

        /// <summary>
        /// A periodic channel descriptor takes four bytes: a type code, a two-byte
        /// samples-per-record value and a bits-per-sample byte. This matches the offsets 19, 20 and
        /// 22 in PeriodicPacketIndices.
        /// </summary>
        private const int PERIODIC_CHANNEL_DESCRIPTOR_LENGTH = 4;
        private const int PERIODIC_COMPRESSION_SCHEME_LENGTH = 1;
        private const int PERIODIC_BCC_LENGTH = 1;
        /// <summary>
        /// An event dictionary entry is one ID byte followed by one size byte.
        /// </summary>
        private const int EVENT_DICTIONARY_ENTRY_LENGTH = 2;          
        private const int EVENT_BCC_LENGTH = 1;

        /// <summary>
        /// Byte offsets inside a periodic packet. NumberOfDataRecords takes two bytes (15 to 16),
        /// and the channel descriptors begin at 19, right after the channel count at 18.
        /// </summary>
        private struct PeriodicPacketIndices
        {
            public const int LogID = 6;
            public const int SessionID = 7;
            public const int Timestamp = 11;
            public const int NumberOfDataRecords = 15;
            public const int SecondsPerDataRecord = 17;
            public const int NumberOfChannels = 18;
            public const int FirstChannelTypeCode = 19;
            public const int FirstChannelSamplesPerDataRecord = 20;
            public const int FirstChannelBitsPerSample = 22;
        }

        /// <summary>
        /// Fixed layout of a get-config request: the header BCC at 6, then the data byte, then a
        /// four-byte CRC at 8 to 11.
        /// </summary>
        private struct GetConfigRequestPacketIndices
        {
            public const int BCC = 6;
            public const int Data = 7;
            public const int CRC = 8;
        }

        /// <summary>
        /// Get-config response: the status byte at 6 and the BCC at 7. Its CRC position is taken
        /// from the packet end, not from this table.
        /// </summary>
        private struct GetConfigResponsePacketIndices
        {
            public const int ConfigStatus = 6;
            public const int BCC = 7;
            public const int Data = 8;
        }

        /// <summary>
        /// Set-config request: the BCC at 6, with the variable-length data starting at 7.
        /// </summary>
        private struct SetConfigRequestPacketIndices
        {
            public const int BCC = 6;
            public const int Data = 7;
            //CRC is computed relative to end of packet
        }

        /// <summary>
        /// Set-config response: only a status byte and a BCC follow the common header, and no CRC
        /// is checked.
        /// </summary>
        private struct SetConfigResponsePacketIndices
        {
            public const int ConfigStatus = 6;
            public const int BCC = 7;
        }

        /// <summary>
        /// Walks the variable-length event dictionary to find where the header BCC sits. From that
        /// it derives PayloadStart and checks the payload CRC only when PayloadLength is positive.
        /// </summary>
        public static UDFv3EventPacket DecodeEventPacket(List<byte> packetData)
        {
            UDFv3EventPacket returnValue = new UDFv3EventPacket();

            // Decode the common packet header fields
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);

            // Set the remaining header fields
            returnValue.RawUDFData = packetData;
            // An unknown log ID does not stop decoding. It is stored as UNKNOWN, and the raw byte
            // goes into the error.
            byte logIDIn = packetData[(int)EventPacketIndices.LogID];
            if (Enum.IsDefined(typeof(SessionPacketLogs), (int)logIDIn))
            {
                returnValue.LogID = (SessionPacketLogs)Enum.ToObject(typeof(SessionPacketLogs), logIDIn);
            }
            else
            {
                returnValue.LogID = SessionPacketLogs.UNKNOWN;
                returnValue.AddError(UDFParserErrorType.UnrecognizedPacketLogId, null, logIDIn, null);
            }
            
            returnValue.SessionID = byteManipulator.FourByte(packetData, (int)EventPacketIndices.SessionID);
            returnValue.TimeStamp = byteManipulator.FourByte(packetData, (int)EventPacketIndices.Timestamp);
            // The count is a single byte, so a packet can list at most 255 dictionary entries.
            uint numberOfDictionaryEntries = Convert.ToUInt32(packetData[(int)EventPacketIndices.NumberOfDictionaryEntries]);

            // Starts at 15, the count byte. With zero entries the header BCC then lands at 16.
            int lastDataByteIndex = (int)EventPacketIndices.FirstEventId - 1;

            //Decode the event dictionary entries
            for (int k = 0; k < numberOfDictionaryEntries; k++)
            {
                // Entry k has its ID at 16+2k and its size at 17+2k. For example, k = 2 reads the
                // ID from byte 20 and the size from byte 21.
                uint newEventID = Convert.ToUInt32(packetData[(int)EventPacketIndices.FirstEventId + (k * EVENT_DICTIONARY_ENTRY_LENGTH)]);
                // A repeated ID throws UdfException, so no packet is returned. This is the only
                // case in this file that aborts instead of adding an error.
                if (returnValue.EventDictionary.ContainsKey(newEventID))
                {
                    throw new UdfException("Duplicate event", UDFParserErrorType.EventIdEventNumberMismatch, newEventID);
                }

                uint newEventSize = Convert.ToUInt32(packetData[(int)EventPacketIndices.FirstEventId + (k * EVENT_DICTIONARY_ENTRY_LENGTH) + 1]);
                EventDictionaryEntry newEvent = new EventDictionaryEntry() { EventID = newEventID, EventSize = newEventSize };

                returnValue.EventDictionary.Add(newEventID, newEvent);

                // After n entries this equals 15+2n. For example, three entries leave it at 21, so
                // the BCC is read from 22 and the payload starts at 23.
                lastDataByteIndex = (int)EventPacketIndices.FirstEventId + (k * EVENT_DICTIONARY_ENTRY_LENGTH) + 1;
            }
            
            //Header BCC
            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[lastDataByteIndex + 1]);
            // CalculateBCC receives the position of the BCC byte itself, so the same index gives
            // both the recorded and the computed value.
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, lastDataByteIndex + 1);

            //Match headder BCCs
            lastDataByteIndex++;

            // A BCC mismatch is recorded with both values, and decoding continues to the payload.
            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC, returnValue.ComputedHeaderBCC);
            }

            //Data transactions
            returnValue.PayloadStart = lastDataByteIndex + 1;

            // With no payload, both CRC fields are set to null. A null CRC therefore means there
            // was nothing to check, not that the check passed.
            if (returnValue.PayloadLength > 0)
            {
                // The recorded CRC occupies the last CRCLength bytes. For example, a PacketLength
                // of 40 with a CRCLength of 4 gives a read at 36 to 39.
                int crcIndex = (int)(returnValue.PacketLength - returnValue.CRCLength);
                returnValue.RecordedCRC = byteManipulator.FourByte(packetData, crcIndex);
                // The CRC-32 covers only the payload bytes, from PayloadStart for PayloadLength
                // bytes.
                returnValue.ComputedCRC = UDFvNPacketDecoder.CalculateCRC32(returnValue.RawUDFData, returnValue.PayloadStart, returnValue.PayloadLength);

                //Match CRCs
                if ((returnValue.RecordedCRC != returnValue.ComputedCRC))
                {
                    returnValue.AddError(UDFParserErrorType.RecordedComputedCRC32Mismatch, null, returnValue.RecordedCRC, returnValue.ComputedCRC);
                }
            }
            else
            {
                returnValue.RecordedCRC = returnValue.ComputedCRC = null;
            }

            return returnValue;
        }

        /// <summary>
        /// Works like the event decoder, but walks four-byte channel descriptors and reads a
        /// compression-scheme byte before the header BCC.
        /// </summary>
        public static UDFv3PeriodicPacket DecodePeriodicPacket(List<byte> packetData)
        {
            UDFv3PeriodicPacket returnValue = new UDFv3PeriodicPacket();

            // Decode the common packet header fields
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);

            // Set the remaining header fields
            returnValue.RawUDFData = packetData;
            byte logIDIn = packetData[(int)PeriodicPacketIndices.LogID];
            if (Enum.IsDefined(typeof(SessionPacketLogs), (int)logIDIn))
            {
                returnValue.LogID = (SessionPacketLogs)Enum.ToObject(typeof(SessionPacketLogs), logIDIn);
            }
            else
            {
                returnValue.LogID = SessionPacketLogs.UNKNOWN;
                returnValue.AddError(UDFParserErrorType.UnrecognizedPacketLogId, null, logIDIn, null);
            }
            returnValue.SessionID = byteManipulator.FourByte(packetData, (int)PeriodicPacketIndices.SessionID);
            returnValue.TimeStamp = byteManipulator.FourByte(packetData, (int)PeriodicPacketIndices.Timestamp);
            // The record count is two bytes wide and is read through the shared ByteManipulator.
            returnValue.NumberOfDataRecords = byteManipulator.TwoByte(packetData, (int)PeriodicPacketIndices.NumberOfDataRecords);
            returnValue.SecondsPerDataRecord = Convert.ToUInt32(packetData[(int)PeriodicPacketIndices.SecondsPerDataRecord]);
            returnValue.NumberOfChannels = Convert.ToUInt32(packetData[(int)PeriodicPacketIndices.NumberOfChannels]);

            returnValue.ChannelDescriptors = new List<UDFvNPeriodicPacket.ChannelDescriptor>();
            // Starts at 18, the channel-count byte. With zero channels the compression scheme then
            // sits at 19 and the BCC at 20.
            int lastDataByteIndex = (int)PeriodicPacketIndices.NumberOfChannels;

            //Decode the channel descriptions
            for (int k = 0; k < returnValue.NumberOfChannels; k++)
            {
                // Channel k has its type at 19+4k, its samples per record at 20+4k to 21+4k and
                // its bits per sample at 22+4k. For example, k = 1 reads bytes 23, 24 to 25, and
                // 26.
                uint newChannelTypeCode = Convert.ToUInt32(packetData[(int)PeriodicPacketIndices.FirstChannelTypeCode + (k * PERIODIC_CHANNEL_DESCRIPTOR_LENGTH)]);
                uint newChannelSamplesPerDataRecord = byteManipulator.TwoByte(packetData, (int)PeriodicPacketIndices.FirstChannelSamplesPerDataRecord + (k * PERIODIC_CHANNEL_DESCRIPTOR_LENGTH));
                uint newChannelBitsPerSample = Convert.ToUInt32(packetData[(int)PeriodicPacketIndices.FirstChannelBitsPerSample + (k * PERIODIC_CHANNEL_DESCRIPTOR_LENGTH)]);
                UDFvNPeriodicPacket.ChannelDescriptor newChannel = new UDFvNPeriodicPacket.ChannelDescriptor() { ChannelTypeCode = newChannelTypeCode, SamplesPerDataRecord = newChannelSamplesPerDataRecord, BitsPerSample = newChannelBitsPerSample };
                returnValue.ChannelDescriptors.Add(newChannel);
                // After n channels this equals 18+4n. For example, two channels give 26, so the
                // compression scheme is at 27, the BCC at 28 and the payload starts at 29.
                lastDataByteIndex = (int)PeriodicPacketIndices.FirstChannelBitsPerSample + (k * PERIODIC_CHANNEL_DESCRIPTOR_LENGTH);
            }

            //Decode Compression Scheme.
            returnValue.CompressionScheme = Convert.ToUInt32(packetData[lastDataByteIndex + 1]);
            // Moves the index onto the compression byte, so the next read picks up the BCC that
            // follows it.
            lastDataByteIndex++;

            //Header BCC
            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[lastDataByteIndex + 1]);
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, lastDataByteIndex + 1);

            //Match headder BCCs
            lastDataByteIndex++;

            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC, returnValue.ComputedHeaderBCC);
            }

            //Data transactions
            returnValue.PayloadStart = lastDataByteIndex + 1;

            // Unlike the other decoders, this one decides whether to check the CRC from
            // NumberOfDataRecords rather than PayloadLength. Zero records leaves both CRC fields
            // null.
            if (returnValue.NumberOfDataRecords > 0)
            {
                int crcIndex = (int)(returnValue.PacketLength - returnValue.CRCLength);
                returnValue.RecordedCRC = byteManipulator.FourByte(packetData, crcIndex);
                // PayloadStart and PayloadLength are cast to int before the CRC-32 call over the
                // payload range.
                returnValue.ComputedCRC = UDFvNPacketDecoder.CalculateCRC32(returnValue.RawUDFData, (int)returnValue.PayloadStart, (int)returnValue.PayloadLength);

                //Match CRCs
                if ((returnValue.RecordedCRC != returnValue.ComputedCRC))
                {
                    returnValue.AddError(UDFParserErrorType.RecordedComputedCRC32Mismatch, null, returnValue.RecordedCRC, returnValue.ComputedCRC);
                }
            }
            else
            {
                returnValue.RecordedCRC = returnValue.ComputedCRC = null;
            }

            return returnValue;
        }

        /// <summary>
        /// Has a fixed layout, so the CRC is always read from offsets 8 to 11 and always checked;
        /// no payload-length test comes first.
        /// </summary>
        public static UDFv3GetConfigRequestPacket DecodeGetConfigRequestPacket(List<byte> packetData)
        {
            UDFv3GetConfigRequestPacket returnValue = new UDFv3GetConfigRequestPacket();

            // Decode the common packet header fields
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);

            // Set the remaining header fields
            returnValue.RawUDFData = packetData;

            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[(int)GetConfigRequestPacketIndices.BCC]);
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, (int)GetConfigRequestPacketIndices.BCC);

            //Match headder BCCs

            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                // Only the recorded BCC is passed with this error, not the computed one.
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC);
            }

            // The CRC position here is the fixed offset 8, not an offset measured back from
            // PacketLength.
            returnValue.RecordedCRC = byteManipulator.FourByte(packetData, (int)GetConfigRequestPacketIndices.CRC);
            // The CRC range begins at the packet class's static PayloadStart rather than at a
            // position found while decoding.
            returnValue.ComputedCRC = UDFvNPacketDecoder.CalculateCRC32(returnValue.RawUDFData, (int)UDFv3GetConfigRequestPacket.PayloadStart, returnValue.PayloadLength);

            //Match CRCs
            if ((returnValue.RecordedCRC != returnValue.ComputedCRC))
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedCRC32Mismatch, null, returnValue.RecordedCRC, returnValue.ComputedCRC);
            }

            return returnValue;
        }

        /// <summary>
        /// Decodes the status byte inline. DecodeConfigStatusType accepts only a set-config
        /// response packet, so it cannot be used here. The CRC is checked only when there is a
        /// payload.
        /// </summary>
        public static UDFv3GetConfigResponsePacket DecodeGetConfigResponsePacket(List<byte> packetData)
        {
            UDFv3GetConfigResponsePacket returnValue = new UDFv3GetConfigResponsePacket();

            // Decode the common packet header fields
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);

            // Set the remaining header fields
            returnValue.RawUDFData = packetData;
            int configStatus = packetData[(int)GetConfigResponsePacketIndices.ConfigStatus];
            if (Enum.IsDefined(typeof(ConfigStatusType), configStatus))
            {
                returnValue.ConfigStatus = (ConfigStatusType)Enum.ToObject(typeof(ConfigStatusType), configStatus);
            }
            else
            {
                returnValue.ConfigStatus = ConfigStatusType.UNKNOWN;
                // ConfigStatus is set to UNKNOWN before this call, so the error carries UNKNOWN
                // rather than the raw status byte.
                returnValue.AddError(UDFParserErrorType.UnrecognizedConfigStatus, null, returnValue.ConfigStatus);
            }

            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[(int)GetConfigResponsePacketIndices.BCC]);
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, (int)GetConfigResponsePacketIndices.BCC);

            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC, returnValue.ComputedHeaderBCC);
            }

            // As in the event decoder, an empty payload leaves both CRC fields null instead of
            // comparing them.
            if (returnValue.PayloadLength > 0)
            {
                int crcIndex = (int)(returnValue.PacketLength - returnValue.CRCLength);
                returnValue.RecordedCRC = byteManipulator.FourByte(packetData, crcIndex);
                returnValue.ComputedCRC = UDFvNPacketDecoder.CalculateCRC32(returnValue.RawUDFData, (int)UDFv3GetConfigResponsePacket.PayloadStart, returnValue.PayloadLength);

                if ((returnValue.RecordedCRC != returnValue.ComputedCRC))
                {
                    returnValue.AddError(UDFParserErrorType.RecordedComputedCRC32Mismatch, null, returnValue.RecordedCRC, returnValue.ComputedCRC);
                }
            }
            else
            {
                returnValue.RecordedCRC = returnValue.ComputedCRC = null;
            }
            return returnValue;
        }

        /// <summary>
        /// Reads the CRC from the packet end with no payload-length test, so the check always runs.
        /// </summary>
        public static UDFv3SetConfigRequestPacket DecodeSetConfigRequestPacket(List<byte> packetData)
        {
            UDFv3SetConfigRequestPacket returnValue = new UDFv3SetConfigRequestPacket();

            // Decode the common packet header fields
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);

            // Set the remaining header fields
            returnValue.RawUDFData = packetData;

            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[(int)SetConfigRequestPacketIndices.BCC]);
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, (int)SetConfigRequestPacketIndices.BCC);

            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC, returnValue.ComputedHeaderBCC);
            }

            // The cast applies to PacketLength alone, and CRCLength is then subtracted as an int.
            // For example, a PacketLength of 20 with a CRCLength of 4 reads the CRC from 16 to 19.
            int crcIndex = (int)returnValue.PacketLength - returnValue.CRCLength;
            returnValue.RecordedCRC = byteManipulator.FourByte(packetData, crcIndex);
            returnValue.ComputedCRC = UDFvNPacketDecoder.CalculateCRC32(returnValue.RawUDFData, (int)UDFv3SetConfigRequestPacket.PayloadStart, returnValue.PayloadLength);

            if ((returnValue.RecordedCRC != returnValue.ComputedCRC))
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedCRC32Mismatch, null, returnValue.RecordedCRC, returnValue.ComputedCRC);
            }

            return returnValue;
        }

        /// <summary>
        /// The shortest decoder: it reads only the status and the header BCC, with no payload or
        /// CRC handling.
        /// </summary>
        public static UDFv3SetConfigResponsePacket DecodeSetConfigResponsePacket(List<byte> packetData)
        {
            UDFv3SetConfigResponsePacket returnValue = new UDFv3SetConfigResponsePacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(returnValue, packetData);
            returnValue.RawUDFData = packetData;

            int configStatus = packetData[(int)SetConfigResponsePacketIndices.ConfigStatus];
            // Status mapping, including the UNKNOWN fallback and its error, is handed to the
            // shared helper below.
            DecodeConfigStatusType(returnValue, configStatus);
            
            returnValue.RecordedHeaderBCC = Convert.ToUInt32(packetData[(int)SetConfigResponsePacketIndices.BCC]);
            returnValue.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, (int)SetConfigResponsePacketIndices.BCC);

            if (returnValue.RecordedHeaderBCC != returnValue.ComputedHeaderBCC)
            {
                returnValue.AddError(UDFParserErrorType.RecordedComputedBCCMismatch, null, returnValue.RecordedHeaderBCC, returnValue.ComputedHeaderBCC);
            }
            
            return returnValue;
        }

        /// <summary>
        /// Writes the mapped status into the given packet. An undefined value becomes UNKNOWN and
        /// is added as UnrecognizedConfigStatus, so the caller gets no return value and no
        /// exception from this helper.
        /// </summary>
        public static void DecodeConfigStatusType(UDFv3SetConfigResponsePacket packet, int rawConfigStatus)
        {
            if (Enum.IsDefined(typeof(ConfigStatus), rawConfigStatus))
            {
                packet.ConfigStatus = (ConfigStatus)Enum.ToObject(typeof(ConfigStatus), rawConfigStatus);
            }
            else
            {
                packet.ConfigStatus = ConfigStatus.UNKNOWN;

                packet.AddError(UDFParserErrorType.UnrecognizedConfigStatus, null, packet.ConfigStatus);
            }
        }
    }
}
