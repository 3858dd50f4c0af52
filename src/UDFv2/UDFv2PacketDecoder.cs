using System;
using System.Collections.Generic;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

using UDFCommonSett = CalveLin.TherapyDataContainers.DataParsing.UDF;

using PTDEnums = CalveLin.TherapyDataContainers.PTD;

using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.Common;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv2
{
    /// <summary>
    /// Stateless decoders for UDFv2 packets. Each method fills a packet object, never throws on a
    /// bad checksum or an unknown enum value, and instead records a parser error on the packet and
    /// keeps decoding.
    /// </summary>
    public static class UDFv2PacketDecoder
    {
        /// <summary>
        /// Each periodic channel descriptor is one type-code byte followed by a two-byte
        /// samples-per-record count.
        /// </summary>
        private const int PERIODIC_CHANNEL_DESCRIPTOR_LENGTH = 3;
        private const int PERIODIC_COMPRESSION_SCHEME_LENGTH = 1;
        private const int PERIODIC_BCC_LENGTH = 1;

        /// <summary>
        /// One shared instance is used by every decode call. The flag passed here sets how
        /// multi-byte fields are assembled, so every TwoByte and FourByte read below depends on it.
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        // Packet Indices
        private struct EventPacketIndices
        {
            /// <summary>
            /// Fixed offsets from the start of the packet. The common header fields come before
            /// offset 6.
            /// </summary>
            public const int LogID = 6;
            public const int SessionID = 7;
            public const int Timestamp = 11;
            public const int BCC = 15;
            public const int Data = 16;
        }

        private struct PeriodicPacketIndices
        {
            public const int LogID = 6;
            public const int SessionID = 7;
            public const int Timestamp = 11;
            /// <summary>
            /// Fields at fixed offsets end at byte 18. From FirstChannelTypeCode on, positions
            /// depend on the channel count, so the later layout is walked in code rather than
            /// indexed.
            /// </summary>
            public const int NumberOfDataRecords = 15;
            public const int SecondsPerDataRecord = 17;
            public const int NumberOfChannels = 18;
            public const int FirstChannelTypeCode = 19;
            public const int FirstChannelSamplesPerDataRecord = 20;
        }

        private struct GetConfigRequestPacketIndices
        {
            /// <summary>
            /// Data at 7 and CRC at 8 leave room for a single payload byte between the BCC and the
            /// CRC.
            /// </summary>
            public const int BCC = 6;
            public const int Data = 7;
            public const int CRC = 8;
        }

        private struct GetConfigResponsePacketIndices
        {
            public const int ConfigStatus = 6;
            public const int BCC = 7;
            public const int Data = 8;
        }


        private struct SetConfigRequestPacketIndices
        {
            public const int BCC = 6;
            public const int Data = 7;
        }


        private struct SetConfigResponsePacketIndices
        {
            public const int ConfigStatus = 6;
            public const int BCC = 7;
        }

        /// <summary>
        /// Decodes a UDFv2 Event packet.
        /// </summary>
        /// <param name="packetData">The event packet data.</param>
        /// <returns>A UDFv2Event object.</returns>
        public static UDFv2EventPacket DecodeEventPacket(List<byte> packetData)
        {
            UDFv2EventPacket udfv2Event = new UDFv2EventPacket();

            // The common header is decoded first because PayloadLength, PacketLength and
            // CRCLength, used further down, come from it.
            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(udfv2Event, packetData);

            udfv2Event.RawUDFData = packetData;

            byte logID = packetData[EventPacketIndices.LogID];

            //If the log ID is defined in the UDFCommonSett.SessionPacketLogs enumeration, assign it.
            if (Enum.IsDefined(typeof(UDFCommonSett.SessionPacketLogs), (int)logID))
            {
                // Enum.IsDefined needs an int for the check, but Enum.ToObject converts the byte
                // directly. An undefined value falls back to Unknown rather than being cast
                // blindly.
                udfv2Event.LogID = (UDFCommonSett.SessionPacketLogs)Enum.ToObject(typeof(UDFCommonSett.SessionPacketLogs), logID);
            }
            else //else assign it to unknown and add a parser error.
            {
                udfv2Event.LogID = UDFCommonSett.SessionPacketLogs.Unknown;
                udfv2Event.AddError(UDFParserErrorType.BadUDFLogSessionValue, null, logID);
            }

            // decode the session Id value.
            udfv2Event.SessionID = byteManipulator.FourByte(packetData, EventPacketIndices.SessionID);

            // decode the time stamp
            udfv2Event.TimeStamp = byteManipulator.FourByte(packetData, EventPacketIndices.Timestamp);


            // decode the header BCC
            udfv2Event.RecordedHeaderBCC = Convert.ToUInt32(packetData[EventPacketIndices.BCC]);
            // The BCC covers the bytes before its own index, so the index passed is both where the
            // recorded value sits and where the computed range stops.
            udfv2Event.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, EventPacketIndices.BCC);

            if (udfv2Event.RecordedHeaderBCC != udfv2Event.ComputedHeaderBCC)
            {
                udfv2Event.AddError(UDFParserErrorType.BadBCCComputedValue, null, udfv2Event.RecordedHeaderBCC, udfv2Event.ComputedHeaderBCC);
            }


            // With no payload there is no CRC to read, so both CRC fields are left null instead of
            // reading past the header.
            if (udfv2Event.PayloadLength > 0)
            {
                // decode the CRC.
                int crcIndex = (int)udfv2Event.PacketLength - udfv2Event.CRCLength;
                // The CRC occupies the last CRCLength bytes of the packet. For example, a 30-byte
                // packet with a 2-byte CRC has its CRC at index 28.
                udfv2Event.RecordedCRC = byteManipulator.TwoByte(packetData, crcIndex);

                // compute the CRC.
                udfv2Event.ComputedCRC = (uint)UDFvNPacketDecoder.CalculateCRC16(udfv2Event.RawUDFData, UDFv2EventPacket.PayloadStart, udfv2Event.PayloadLength);

                if (udfv2Event.RecordedCRC != udfv2Event.ComputedCRC)
                {
                    udfv2Event.AddError(UDFParserErrorType.BadCRCComputedValue, null, udfv2Event.RecordedCRC, udfv2Event.ComputedCRC);
                }
            }
            else
            {
                udfv2Event.RecordedCRC = udfv2Event.ComputedCRC = null;
            }

            return udfv2Event;
        }

        /// <summary>
        /// Decodes a UDFv2Periodic packet.
        /// </summary>
        /// <param name="packetData">The periodic packet data.</param>
        /// <returns>A UDFv2PeriodicRecord object.</returns>
        public static UDFv2PeriodicPacket DecodePeriodicPacket(List<byte> packetData)
        {
            UDFv2PeriodicPacket udfv2Periodic = new UDFv2PeriodicPacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(udfv2Periodic, packetData);

            udfv2Periodic.RawUDFData = packetData;

            byte logID = packetData[PeriodicPacketIndices.LogID];

            //If the log ID is defined in the UDFCommonSett.SessionPacketLogs enumeration, assign it.
            if (Enum.IsDefined(typeof(UDFCommonSett.SessionPacketLogs), (int)logID))
            {
                udfv2Periodic.LogID = (UDFCommonSett.SessionPacketLogs)Enum.ToObject(typeof(UDFCommonSett.SessionPacketLogs), logID);
            }
            else //else assign it to unknown and add a parser error.
            {
                udfv2Periodic.LogID = UDFCommonSett.SessionPacketLogs.Unknown;
                udfv2Periodic.AddError(UDFParserErrorType.BadUDFLogSessionValue, null, logID);
            }

            // decode the session Id value.
            udfv2Periodic.SessionID = byteManipulator.FourByte(packetData, PeriodicPacketIndices.SessionID);

            // decode the time stamp
            udfv2Periodic.TimeStamp = byteManipulator.FourByte(packetData, PeriodicPacketIndices.Timestamp);


            // decode the number of data records.
            udfv2Periodic.NumberOfDataRecords = byteManipulator.TwoByte(packetData, PeriodicPacketIndices.NumberOfDataRecords);

            // decode the seconds per data record.
            udfv2Periodic.SecondsPerDataRecord = Convert.ToUInt32(packetData[PeriodicPacketIndices.SecondsPerDataRecord]);

            // decode the number of channels.
            udfv2Periodic.NumberOfChannels = Convert.ToUInt32(packetData[PeriodicPacketIndices.NumberOfChannels]);

            // Descriptors start at 19 and take 3 bytes each. With 2 channels, the compression byte
            // is at 25, the BCC at 26 and the payload starts at 27.
            int nextByteIndex = PeriodicPacketIndices.FirstChannelTypeCode;

            // decode all the channel descriptors.
            for (int channelNum = 0; channelNum < udfv2Periodic.NumberOfChannels; channelNum++)
            {
                // decode the channel type code
                uint channelTypeCode = Convert.ToUInt32(packetData[nextByteIndex]);

                // decode the number of samples per data record
                uint samplesPerDataRecord = byteManipulator.TwoByte(packetData, (nextByteIndex + 1));

                // UDFv2 descriptors carry no bit width, so every channel is fixed at 8 bits per
                // sample.
                UDFvNPeriodicPacket.ChannelDescriptor channelDescriptor = new UDFvNPeriodicPacket.ChannelDescriptor
                    {
                        ChannelTypeCode = channelTypeCode,
                        SamplesPerDataRecord = samplesPerDataRecord,
                        BitsPerSample = 8
                    };

                // add to the collection.
                udfv2Periodic.ChannelDescriptors.Add(channelDescriptor);

                // move to the start of the next channel descriptor.
                nextByteIndex += PERIODIC_CHANNEL_DESCRIPTOR_LENGTH;
            }

            // decode the compression scheme.
            udfv2Periodic.CompressionScheme = Convert.ToUInt32(packetData[nextByteIndex]);

            // move to next byte to read the BCC
            nextByteIndex += PERIODIC_COMPRESSION_SCHEME_LENGTH;

            // decode the header BCC
            udfv2Periodic.RecordedHeaderBCC = Convert.ToUInt32(packetData[nextByteIndex]);
            // Because the BCC position moves with the channel count, the walked index is used here
            // rather than a constant.
            udfv2Periodic.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, nextByteIndex);

            // get index to start comparing the payload with.
            nextByteIndex += PERIODIC_BCC_LENGTH;

            if (udfv2Periodic.RecordedHeaderBCC != udfv2Periodic.ComputedHeaderBCC)
            {
                udfv2Periodic.AddError(UDFParserErrorType.BadBCCComputedValue, null, udfv2Periodic.RecordedHeaderBCC, udfv2Periodic.ComputedHeaderBCC);
            }

            // PayloadStart must be set before the CRC is computed, because it marks where the CRC
            // range begins. In the other packet types this offset is a fixed constant.
            udfv2Periodic.PayloadStart = nextByteIndex;

            // Here the CRC is gated on the record count rather than on PayloadLength as in the
            // event packet. With zero records, both CRC fields are left null.
            if (udfv2Periodic.NumberOfDataRecords > 0)
            {
                // till the end of the packet is the CRC.
                int crcIndex = (int)udfv2Periodic.PacketLength - udfv2Periodic.CRCLength;
                udfv2Periodic.RecordedCRC = byteManipulator.TwoByte(packetData, crcIndex);

                // compute the CRC.
                udfv2Periodic.ComputedCRC = (uint)UDFvNPacketDecoder.CalculateCRC16(udfv2Periodic.RawUDFData, udfv2Periodic.PayloadStart, udfv2Periodic.PayloadLength);

                if (udfv2Periodic.RecordedCRC != udfv2Periodic.ComputedCRC)
                {
                    udfv2Periodic.AddError(UDFParserErrorType.BadCRCComputedValue, null, udfv2Periodic.RecordedCRC, udfv2Periodic.ComputedCRC);
                }
            }
            else
            {
                udfv2Periodic.RecordedCRC = udfv2Periodic.ComputedCRC = null;
            }

            return udfv2Periodic;
        }

        /// <summary>
        /// Decodes a UDFv2GetConfigRequest packet.
        /// </summary>
        /// <param name="packetData">The get config request packet data.</param>
        /// <returns>A UDFv2GetConfigRequest object.</returns>
        public static UDFv2GetConfigRequestPacket DecodeGetConfigRequestPacket(List<byte> packetData)
        {
            UDFv2GetConfigRequestPacket getConfigRequest = new UDFv2GetConfigRequestPacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(getConfigRequest, packetData);

            getConfigRequest.RawUDFData = packetData;


            // decode the header BCC
            getConfigRequest.RecordedHeaderBCC = Convert.ToUInt32(packetData[GetConfigRequestPacketIndices.BCC]);
            getConfigRequest.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, GetConfigRequestPacketIndices.BCC);

            if (getConfigRequest.RecordedHeaderBCC != getConfigRequest.ComputedHeaderBCC)
            {
                // Unlike the other decoders, this error passes null where the computed BCC would
                // go.
                getConfigRequest.AddError(UDFParserErrorType.BadBCCComputedValue, null, getConfigRequest.RecordedHeaderBCC, null);
            }


            // decode the CRC.
            getConfigRequest.RecordedCRC = byteManipulator.TwoByte(packetData, GetConfigRequestPacketIndices.CRC);

            // compute the CRC.
            getConfigRequest.ComputedCRC = (uint)UDFvNPacketDecoder.CalculateCRC16(getConfigRequest.RawUDFData, UDFv2GetConfigRequestPacket.PayloadStart, getConfigRequest.PayloadLength);

            if (getConfigRequest.RecordedCRC != getConfigRequest.ComputedCRC)
            {
                getConfigRequest.AddError(UDFParserErrorType.BadCRCComputedValue, null, getConfigRequest.RecordedCRC, getConfigRequest.ComputedCRC);
            }

            return getConfigRequest;
        }

        /// <summary>
        /// Decodes the get config response packet.
        /// </summary>
        /// <param name="packetData">The get config response packet.</param>
        /// <returns>A UDFv2GetConfigResponse object.</returns>
        public static UDFv2GetConfigResponsePacket DecodeGetConfigResponsePacket(List<byte> packetData)
        {
            UDFv2GetConfigResponsePacket getConfigResponse = new UDFv2GetConfigResponsePacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(getConfigResponse, packetData);

            getConfigResponse.RawUDFData = packetData;


            // decode the config status value.
            int configStatusValue = packetData[GetConfigResponsePacketIndices.ConfigStatus];

            //If the config status value is defined in the ConfigStatusType enumeration, assign it.
            if (Enum.IsDefined(typeof(UDFCommonSett.ConfigStatusType), configStatusValue))
            {

                getConfigResponse.ConfigStatus = (UDFCommonSett.ConfigStatusType)Enum.ToObject(typeof(UDFCommonSett.ConfigStatusType), configStatusValue);
            }
            else //else assign it to unknown and add a parser error.
            {

                getConfigResponse.ConfigStatus = UDFCommonSett.ConfigStatusType.Unknown;
                // The error records the Unknown status that was just assigned, not the raw byte
                // that failed the check.
                getConfigResponse.AddError(UDFParserErrorType.BadGetConfigResponseValue, null, getConfigResponse.ConfigStatus);
            }

            // decode the header BCC
            getConfigResponse.RecordedHeaderBCC = Convert.ToUInt32(packetData[GetConfigResponsePacketIndices.BCC]);
            getConfigResponse.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, GetConfigResponsePacketIndices.BCC);

            if (getConfigResponse.RecordedHeaderBCC != getConfigResponse.ComputedHeaderBCC)
            {
                getConfigResponse.AddError(UDFParserErrorType.BadBCCComputedValue, null, getConfigResponse.RecordedHeaderBCC, getConfigResponse.ComputedHeaderBCC);
            }


            //Calculate CRC only if payload length > 0.
            if (getConfigResponse.PayloadLength > 0)
            {
                // The CRC is read and checked only when there is a payload. An empty response
                // leaves both CRC fields null.
                int crcIndex = (int)getConfigResponse.PacketLength - getConfigResponse.CRCLength;

                // decode the CRC.
                getConfigResponse.RecordedCRC = byteManipulator.TwoByte(packetData, crcIndex);

                // compute the CRC.
                getConfigResponse.ComputedCRC =
                    (uint)UDFvNPacketDecoder.CalculateCRC16(getConfigResponse.RawUDFData,
                                                      UDFv2GetConfigResponsePacket.PayloadStart,
                                                      getConfigResponse.PayloadLength);

                if (getConfigResponse.RecordedCRC != getConfigResponse.ComputedCRC)
                {
                    getConfigResponse.AddError(UDFParserErrorType.BadCRCComputedValue, null,
                                               getConfigResponse.RecordedCRC, getConfigResponse.ComputedCRC);
                }
            }
            else
            {
                getConfigResponse.RecordedCRC = getConfigResponse.ComputedCRC = null;
            }

            return getConfigResponse;
        }

        /// <summary>
        /// Decodes the set config request packet.
        /// </summary>
        /// <param name="packetData">The set config request packet.</param>
        /// <returns>A UDFv2SetConfigRequest object.</returns>
        public static UDFv2SetConfigRequestPacket DecodeSetConfigRequestPacket(List<byte> packetData)
        {
            UDFv2SetConfigRequestPacket setConfigRequest = new UDFv2SetConfigRequestPacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(setConfigRequest, packetData);

            setConfigRequest.RawUDFData = packetData;


            // decode the header BCC
            setConfigRequest.RecordedHeaderBCC = Convert.ToUInt32(packetData[SetConfigRequestPacketIndices.BCC]);
            setConfigRequest.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, SetConfigRequestPacketIndices.BCC);

            if (setConfigRequest.RecordedHeaderBCC != setConfigRequest.ComputedHeaderBCC)
            {
                setConfigRequest.AddError(UDFParserErrorType.BadBCCComputedValue, null, setConfigRequest.RecordedHeaderBCC, setConfigRequest.ComputedHeaderBCC);
            }


            // till the end of the packet is the CRC.
            int crcIndex = (int)setConfigRequest.PacketLength - setConfigRequest.CRCLength;

            // decode the CRC.
            setConfigRequest.RecordedCRC = byteManipulator.TwoByte(packetData, crcIndex);

            // compute the CRC.
            setConfigRequest.ComputedCRC = (uint)UDFvNPacketDecoder.CalculateCRC16(setConfigRequest.RawUDFData, UDFv2SetConfigRequestPacket.PayloadStart, setConfigRequest.PayloadLength);

            if (setConfigRequest.RecordedCRC != setConfigRequest.ComputedCRC)
            {
                setConfigRequest.AddError(UDFParserErrorType.BadCRCComputedValue, null, setConfigRequest.RecordedCRC, setConfigRequest.ComputedCRC);
            }

            return setConfigRequest;
        }

        /// <summary>
        /// Decodes the set config response packet.
        /// </summary>
        /// <param name="packetData">The set config response packet.</param>
        /// <returns>A UDFv2SetConfigResponse object.</returns>
        public static UDFv2SetConfigResponsePacket DecodeSetConfigResponsePacket(List<byte> packetData)
        {
            UDFv2SetConfigResponsePacket setConfigResponse = new UDFv2SetConfigResponsePacket();

            UDFvNPacketDecoder.DecodeCommonPacketHeaderFields(setConfigResponse, packetData);

            setConfigResponse.RawUDFData = packetData;


            // decode the config status value.
            int configStatusValue = packetData[SetConfigResponsePacketIndices.ConfigStatus];

            //If the config status value is defined in the UDFv2ConfigStatusType enumeration, assign it.
            if (Enum.IsDefined(typeof(UDFv2ConfigStatusType), configStatusValue))
            {

                setConfigResponse.ConfigStatus = (UDFv2ConfigStatusType)Enum.ToObject(typeof(UDFv2ConfigStatusType), configStatusValue);
            }
            else //else assign it to unknown and add a parser error.
            {

                setConfigResponse.ConfigStatus = UDFv2ConfigStatusType.Unknown;
                // An unknown set-config status is reported with the same error type as a bad
                // get-config status.
                setConfigResponse.AddError(UDFParserErrorType.BadGetConfigResponseValue, null, setConfigResponse.ConfigStatus);
            }

            // decode the header BCC
            setConfigResponse.RecordedHeaderBCC = Convert.ToUInt32(packetData[SetConfigResponsePacketIndices.BCC]);
            setConfigResponse.ComputedHeaderBCC = (uint)UDFvNPacketDecoder.CalculateBCC(packetData, SetConfigResponsePacketIndices.BCC);

            if (setConfigResponse.RecordedHeaderBCC != setConfigResponse.ComputedHeaderBCC)
            {
                setConfigResponse.AddError(UDFParserErrorType.BadBCCComputedValue, null, setConfigResponse.RecordedHeaderBCC, setConfigResponse.ComputedHeaderBCC);
            }

            // The set config response is returned after only the status and header BCC checks; no
            // CRC is read for this packet type.
            return setConfigResponse;
        }

    }

}
