using System;
using System.Collections.Generic;
using System.Linq;
using Encore.Exception;
using Encore.Logger;
using Encore.Utilities;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyParsing.BitArgumentParser;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv2;
using CalveLin.TherapyParsing.UDF.Decoders.UDFv3;
using CalveLin.TherapyParsing.UDF.Decoders.UDFvN;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFvN
{
    /// <summary>
    /// A static class to be used for the parsing of a block of UDF data to separate it 
    /// into individual packet objects
    /// 
    /// Implementation notes: Packets contain much of the code to decode individual packet 
    /// instances. packet types are only used to determine which packet code should be 
    /// called, but the decoded packet doesn't./// </summary>
    public static class UDFvNPacketDecoder
    {
        /// <summary>
        /// These are byte offsets from the start of a packet. The length field takes two bytes (1
        /// and 2), so the type follows at 3.
        /// </summary>
        private struct CommonPacketIndices
        {
            public const int Version              =   0;
            public const int PacketLength         =   1;
            public const int PacketType           =   3;
            public const int Family               =   4;
            public const int FamilyContentVersion =   5;
        }

        /// <summary>
        /// Byte manipulation utility
        /// </summary>
        private static ByteManipulator byteManipulator = new ByteManipulator(true);

        /// <summary>
        /// Returns null if there is an issue parsing the data into packets
        /// </summary>
        /// <param name="logData"></param>
        /// <returns></returns>
        public static List<UDFPacket> DecodeLogPackets(byte[] logData)
        {
            List<UDFPacket> decodedPackets = new List<UDFPacket>();
            List<List<byte>> parsedLogPackets = ParseLogPackets(logData);

            // Null means the block could not be split into packets at all. This differs from
            // packets that decode with errors, which are still returned in the list.
            if (parsedLogPackets == null)
            {
                return null;
            }

            // Output order and count match the framed packets one to one, because every branch,
            // including the invalid one, adds exactly one entry.
            foreach (List<byte> packetData in parsedLogPackets)
            {
                PacketTypes packetType = DecodePacketType(packetData);

                // Call appropriate parse methods based on packet type
                switch (packetType)
                {
                    case PacketTypes.Event: // Event
                        UDFPacket eventPacket = DecodeEventPacket(packetData);
                        decodedPackets.Add(eventPacket);
                        break;
                    case PacketTypes.Periodic: // Periodic Data
                        UDFPacket periodicDataPacket = DecodePeriodicPacket(packetData);
                        decodedPackets.Add(periodicDataPacket);
                        break;
                    case PacketTypes.DataRequestForConfigRequest: // Get Config Request
                        UDFPacket getConfigRequestPacket = DecodeGetConfigRequestPacket(packetData);
                        decodedPackets.Add(getConfigRequestPacket);
                        break;
                    case PacketTypes.DataRequestForConfigResponse: // Get Config Response
                        UDFPacket getConfigResponsePacket = DecodeGetConfigResponsePacket(packetData);
                        decodedPackets.Add(getConfigResponsePacket);
                        break;
                    case PacketTypes.ConfigChangeRequest: // Set Config Request
                        UDFPacket setConfigRequestPacket = DecodeSetConfigRequestPacket(packetData);
                        decodedPackets.Add(setConfigRequestPacket);
                        break;
                    case PacketTypes.ConfigChangeResponse: // Set Config Response
                        UDFPacket setConfigResponsePacket = DecodeSetConfigResponsePacket(packetData);
                        decodedPackets.Add(setConfigResponsePacket);
                        break;
                    // Unknown type bytes still produce a packet, so one bad type does not drop the
                    // rest of the block.
                    case PacketTypes.Invalid: // Invalid
                    default:
                        UDFInvalidTypePacket invalidPacket = new UDFInvalidTypePacket();
                        invalidPacket.AddError(UDFParserErrorType.InvalidPacketType, null, packetType, null, true);
                        decodedPackets.Add(invalidPacket);
                        break;
                }
            }

            return decodedPackets;
        }

        /// <summary>
        /// Decode the SetConfigResponsePacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        public static UDFPacket DecodeSetConfigResponsePacket(List<byte> packetData)
        {
            // Only major versions 2 and 3 have decoders. Any other version becomes an invalid-type
            // packet carrying an UnexpectedMajorVersion error and no further decoding.
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodeSetConfigResponsePacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodeSetConfigResponsePacket(packetData);
            }

           return MakeInvalidPacket(packetData[0]);
        }

        /// <summary>
        /// Extract general information about the packet header
        /// </summary>
        /// <param name="packet"></param>
        public static void DecodeCommonPacketHeaderFields( UDFPacket packet, List<byte> packetData )
        {
            // Verify expected version
            byte packetMajorVersion = packetData[0];
            // An unsupported major version is recorded, but header extraction continues so the
            // other fields are still filled in.
            if (packetMajorVersion != UDFPacket.SupportedMajorVersion2 && packetMajorVersion != UDFPacket.SupportedMajorVersion3)
            {
                packet.AddError(UDFParserErrorType.UnexpectedMajorVersion, null, packetMajorVersion);
            }
            // The version is kept even when it is unsupported, so it stays visible in diagnostics.
            packet.MajorVersion = (uint)packetMajorVersion;

            // Extract packet length
            packet.PacketLength = byteManipulator.TwoByte(packetData, CommonPacketIndices.PacketLength);

            // Extract Family & Family content version
            packet.FamilyContentVersion = packetData[CommonPacketIndices.FamilyContentVersion];
            
            // Family and content version are read separately. The content version is only checked
            // against the list that belongs to its family.
            byte tempFamilyId = packetData[CommonPacketIndices.Family];
            
            //check if it's valid
            if (Enum.IsDefined(typeof(FamilyTypes), (int)tempFamilyId))
            {
                //assign packet family to enum of family
                packet.Family = (FamilyTypes)Enum.ToObject(typeof(FamilyTypes),tempFamilyId);
            }
            else
            {
                //use unknown family
                packet.Family = FamilyTypes.Unknown;
            }
            
            // The accepted content versions are fixed per family. Adding a new device content
            // version means adding it to the matching case here, or every such packet carries an
            // error.
            switch (packet.Family)
            {
                case FamilyTypes.DreamStationAuto:                    
                    switch (packet.FamilyContentVersion)
                    {
                        case UDFPacket.DreamstationAutoFamilyContent.CompliantOnlyA0002187Version:
                        case UDFPacket.DreamstationAutoFamilyContent.CompliantOnlyA0002187PluSVersion:
                        case UDFPacket.DreamstationAutoFamilyContent.CompliantOnlyA0002670Version:
                        case UDFPacket.DreamstationAutoFamilyContent.CompliantOnlyA0002670PlusSVersion:
                        case UDFPacket.DreamstationAutoFamilyContent.Pluto:
                            // We are good, these are valid family versions for Auto
                            break;
                        // A mismatch is recorded as an error, not thrown, so the packet is still
                        // returned to the caller.
                        default:
                            packet.AddError(UDFParserErrorType.UnexpectedFamilyContentVersion, null, packet.FamilyContentVersion);
                            break;
                    }
                    break;
                case FamilyTypes.DreamStationBipap:
                    switch (packet.FamilyContentVersion)
                    {
                        case UDFPacket.DreamstationBipapFamilyContent.BasicA0002115Version:
                        case UDFPacket.DreamstationBipapFamilyContent.QualityOfSleepA0002018Version:
                            // We are good, these are valid family versions for BiPAP
                            break;
                        default:
                            packet.AddError(UDFParserErrorType.UnexpectedFamilyContentVersion, null, packet.FamilyContentVersion);
                            break;
                    }
                    break;
                case FamilyTypes.DreamStationCpap:
                    // CPAP accepts a single content version, so a plain comparison stands in for a
                    // switch.
                    if (packet.FamilyContentVersion != UDFPacket.DreamstationCpapFamilyContent.VersionA0001650)
                    {
                        // Version mismatch means incompatible packet definition
                        packet.AddError(UDFParserErrorType.UnexpectedFamilyContentVersion, null, packet.FamilyContentVersion);
                    }
                    break;
                case FamilyTypes.DreamStationSingleLevel:
                    switch (packet.FamilyContentVersion)
                    {
                        case UDFPacket.DreamstationSingleLevelFamilyContent.BasicA0002116Version:
                        case UDFPacket.DreamstationSingleLevelFamilyContent.CpapCheckA0001876Version:
                        case UDFPacket.DreamstationSingleLevelFamilyContent.PapA0002175Version:
                        case UDFPacket.DreamstationSingleLevelFamilyContent.PapCheckA0001869Version:
                            // We are good, these are valid family versions for SL
                            break;
                        default:
                            packet.AddError(UDFParserErrorType.UnexpectedFamilyContentVersion, null, packet.FamilyContentVersion);
                            break;
                    } 
                    break;
                case FamilyTypes.DreamStationSiteData:
                    switch (packet.FamilyContentVersion)
                    {
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0004190:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0003897:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0001438:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0002036:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0002246:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0002487:
                        case UDFPacket.DreamstationSiteDataFamilyContent.VersionA0004184:
                            // We are good, these are valid family versions for site data
                            break;
                        default:
                            packet.AddError(UDFParserErrorType.UnexpectedFamilyContentVersion, null, packet.FamilyContentVersion);
                            break;
                    } 
                    break;
                // This covers FamilyTypes.Unknown and any defined family without its own case. The
                // error stores the raw byte, not the mapped enum.
                default:
                    packet.AddError(UDFParserErrorType.FamilyTypeAndContentVersionFieldsHaveIncompatibleValues, null, tempFamilyId);    
                    break;
            }
        }

        /// <summary>
        /// Calculates the CRC16 over a range of a list of bytes
        /// </summary>
        /// <returns></returns>
        public static UInt16 CalculateCRC16(List<byte> data, int start, int len)
        {
            // The range is start plus len bytes of the list. Callers choose which header or
            // payload bytes the checksum covers.
            return Checksum.CRC16(data, start, len);
        }

        /// <summary>
        /// Calculates the BCC of a list of bytes using the sum algorithm
        /// </summary>
        public static byte CalculateBCC( List<byte> data, int checkUpTo )
        {
            // Only bytes before checkUpTo are included, so the stored BCC byte itself can be left
            // out of the sum.
            return Checksum.Sum( data, checkUpTo );
        }

        /// <summary>
        /// Calculates the CRC32 over a range of a list of bytes
        /// </summary>
        public static uint CalculateCRC32(List<byte> data, int start, int len)
        {
            return Crc32.ComputeCRC(data, start, len);
        }

        /// <summary>
        /// The version is stored on the packet before the error is added, so the error reports the
        /// same value the packet holds.
        /// </summary>
        private static UDFPacket MakeInvalidPacket(uint version)
        {
            UDFPacket decoded = new UDFInvalidTypePacket();
            decoded.MajorVersion = version;
            decoded.AddError(UDFParserErrorType.UnexpectedMajorVersion, null, decoded.MajorVersion);
            return decoded;
        }

        /// <summary>
        /// Decode the EventPacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        private static UDFPacket DecodeEventPacket(List<byte> packetData)
        {
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodeEventPacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodeEventPacket(packetData);
            }
            return MakeInvalidPacket(packetData[0]);
        }

        /// <summary>
        /// Decode the PeriodicPacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        private static UDFPacket DecodePeriodicPacket(List<byte> packetData)
        {
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodePeriodicPacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodePeriodicPacket(packetData);
            }
            return MakeInvalidPacket(packetData[0]);
        }

        /// <summary>
        /// Decode the GetConfigRequestPacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        private static UDFPacket DecodeGetConfigRequestPacket(List<byte> packetData)
        {
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodeGetConfigRequestPacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodeGetConfigRequestPacket(packetData);
            }

            return MakeInvalidPacket(packetData[0]);

        }

        /// <summary>
        /// Decode the GetConfigResponsePacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        private static UDFPacket DecodeGetConfigResponsePacket(List<byte> packetData)
        {
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodeGetConfigResponsePacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodeGetConfigResponsePacket(packetData);
            }

            return MakeInvalidPacket(packetData[0]);
        }

        /// <summary>
        /// Decode the SetConfigRequestPacket packet type
        /// </summary>
        /// <param name="packetData"></param>
        private static UDFPacket DecodeSetConfigRequestPacket(List<byte> packetData)
        {
            if (packetData[0] == UDFPacket.SupportedMajorVersion2)
            {
                return UDFv2PacketDecoder.DecodeSetConfigRequestPacket(packetData);
            }
            else if (packetData[0] == UDFPacket.SupportedMajorVersion3)
            {
                return UDFv3PacketDecoder.DecodeSetConfigRequestPacket(packetData);
            }
            return MakeInvalidPacket(packetData[0]);
        
        }

        /// <summary>
        /// Extract packet type information
        /// </summary>
        /// <param name="packetData"></param>
        /// <returns></returns>
        private static PacketTypes DecodePacketType(List<byte> packetData)
        {
            PacketTypes packetType = PacketTypes.Invalid;

            // The type byte is at offset 3, so at least four bytes are needed. Shorter data is
            // reported as Invalid instead of throwing.
            if (packetData.Count > 3)
            {
                // The byte is cast straight to the enum, so a value with no named member reaches
                // the default branch of the caller's switch.
                packetType = (PacketTypes)packetData[CommonPacketIndices.PacketType];
            }

            return packetType;
        }

        /// <summary>
        /// Load packets from block of data
        /// </summary>
        /// <returns></returns>
        private static List<List<byte>> ParseLogPackets(byte[] logData)
        {
            List<List<byte>> parsedLogPackets = new List<List<byte>>();

            int logDataLen = logData.Length;

            // Last byte cannot be start of packet
            int curIndex = 0;
            // An empty or one-byte block never enters the loop and yields an empty, non-null list.
            // Callers must therefore handle both null (bad framing) and an empty list.
            while (curIndex < logDataLen - 1)
            {
                // Extract packet length
                int packetLengthOffset = curIndex + CommonPacketIndices.PacketLength;
                if (packetLengthOffset + 1 >= logDataLen)
                {
                    // Not enough bytes left for the length field, so the packet cannot be framed.
                    return null;
                }

                // The length field sits at offset 1 of each packet and covers the whole packet,
                // header included, so it alone decides where the next packet begins.
                int packetLength = byteManipulator.TwoByte(logData, packetLengthOffset);

                // Verify packet is not shorter than the shortest packet possible
                if (packetLength < UDFPacket.ShortestPossiblePacketSize || curIndex + packetLength > logData.Length)
                {
                    // Invalid packet. Return now since we have no way to know where the next packet starts.
                    return null;
                }

                // Hard jack the packets out of the log
                byte[] packet = new byte[packetLength];
                // Each packet is copied into its own list, so later decoders index it from 0 and
                // the CommonPacketIndices offsets apply directly.
                Array.Copy(logData, curIndex, packet, 0, packetLength);
                List<byte> currentPacketData = new List<byte>(packet);
                parsedLogPackets.Add(currentPacketData);

                // Advance to start of next packet
                curIndex += packetLength;
                
            }

            return parsedLogPackets;
        }

    }
}
