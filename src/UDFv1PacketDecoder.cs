using System;
using System.Collections.Generic;
using Encore.Utilities;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.Common;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1;

namespace CalveLin.TherapyParsing.UDF.Decoders
{
    namespace UDFv1
    {
        /// <summary>
        /// This class is used to decode UDF V1 packets
        /// </summary>
        static class UDFv1PacketDecoder
        {
            /// <summary>
            /// Width in bytes of the 16-bit raw packet CRC that closes each packet; every decoder
            /// reads it at Count - CRC_LENGTH.
            /// </summary>
            public const int CRC_LENGTH = 2;

            //Used to decode a logfile full of packets. Note that there could be other packets that are not Event packets in here so this
            //method should dig those out and decode them as well and return them as well.
            public static List<UDFPacket> DecodeLogPackets(byte[] logData)
            {
                // Output keeps the order of the packets in the log, one entry per raw packet,
                // including unknown types.
                List<UDFPacket> result = new List<UDFPacket>();
                List<List<byte>> rawPackets = ParseLogPackets(logData);

                // A single malformed packet length rejects the whole log, so callers get null
                // rather than a partial list.
                if (rawPackets == null)
                {
                    return null;
                }

                foreach (List<byte> rawPacket in rawPackets)
                {
                    PacketTypes packageType = DecodePacketType(rawPacket);

                    switch (packageType)
                    {
                        case PacketTypes.EventPacket:
                            EventPacket packet = DecodeEventPacket(rawPacket);
                            result.Add(packet);
                            break;
                        case PacketTypes.GetConfigRequestPacket:
                            GetConfigRequestPacket getConfigRequestPacket = DecodeGetConfigRequestPacket(rawPacket);
                            result.Add(getConfigRequestPacket);
                            break;
                        case PacketTypes.GetConfigResponsePacket:
                            GetConfigResponsePacket getConfigResponsePacket = DecodeGetConfigResponsePacket(rawPacket);
                            result.Add(getConfigResponsePacket);
                            break;
                        case PacketTypes.SetConfigRequestPacket:
                            SetConfigRequestPacket setConfigRequestPacket = DecodeSetConfigRequestPacket(rawPacket);
                            result.Add(setConfigRequestPacket);
                            break;
                        case PacketTypes.SetConfigResponsePacket:
                            SetConfigResponsePacket setConfigResponsePacket = DecodeSetConfigResponsePacket(rawPacket);
                            result.Add(setConfigResponsePacket);
                            break;
                        // Unknown types are not dropped: a bare packet carrying an
                        // UNKNOWN_PACKET_TYPE error keeps the count in step with the raw packets.
                        default:
                            UDFv1Packet noPacket = new UDFv1Packet();
                            noPacket.AddError(UDFParserErrorType.UNKNOWN_PACKET_TYPE, null, packageType, null, true);
                            result.Add(noPacket);
                            break;
                    }
                }

                //Return the result
                return result;
            }

            ///<summary>
            /// Used to break a logfile down into packets. Easier this way when you want to inform back and forth
            ///</summary>
            ///<param name="logData">The data to break down into packets</param>
            ///<returns>If the parsing goes as expected it will return a List of list of bytes holding the raw data for the packets contained in the logData
            ///parameter passed in. If something went wrong return a null object</returns>
            private static List<List<byte>> ParseLogPackets(byte[] logData)
            {
                List<List<byte>> rawpackets = new List<List<byte>>();

                //Setup a indexer of sorts
                int index = 0;
                // Packets are laid end to end: byte 0 is the major version, bytes 1-2 the total
                // packet length including header and trailer.
                int length = logData.Length;

                //Loop until we are too close to the end to possibly get another packet
                while (index < length - 1)
                {
                    // The loop stops once fewer than two bytes remain, so a single trailing byte
                    // is silently ignored rather than rejected.
                    int packetLengthStartIndex = index + 1; //NOTE we skip the major version byte which why we get in at index +1

                    //Not enough bytes left to hold the two-byte packet length
                    if ((packetLengthStartIndex + 1) >= length)
                    {
                        return null;
                    }

                    //Get the packet length
                    int length1 = (int)byteManipulator.TwoByte(logData, packetLengthStartIndex);

                    //check for a bad packet and return null if encountered
                    if (((length1 < 6) || ((index + length1) > logData.Length)))
                    {
                        // A length under 6 would never advance past the header, and one running
                        // past the buffer cannot be copied; either one aborts the parse. For
                        // example, index 10 with length1 20 in an 25-byte log returns null.
                        return null;
                    }

                    //Get the packet bytes using the length we just got
                    byte[] newPacket = new byte[length1];
                    System.Array.Copy(logData, index, newPacket, 0, length1);

                    //Turn it into a list of byte
                    List<byte> rawPacket = new List<byte>(newPacket);

                    //Put that list into the list of lists of bytes
                    rawpackets.Add(rawPacket);

                    //Move along to the next packet in the logdata
                    index = index + length1;
                }

                return rawpackets;
            }

            ///<summary>
            /// Returns the type of the packet contained in packetData
            ///</summary>
            ///<param name="rawPacket">A list of bytes representing the packet data</param>
            ///<returns>The packets type</returns>
            private static PacketTypes DecodePacketType(List<byte> rawPacket)
            {
                PacketTypes packetType = PacketTypes.UnknownPacket;
                if (rawPacket.Count > 3)
                {
                    // Packet type sits at offset 3, after version (0) and the two length bytes
                    // (1-2); packets of 3 bytes or fewer stay UnknownPacket, though the splitter
                    // already rejects anything under 6.
                    packetType = (PacketTypes)rawPacket[3]; //Index 3 is where to find the packet type (zero based).
                }

                return packetType;
            }

            ///<summary>
            /// Used to decode the event packet from within packetData
            ///</summary>
            ///<param name="rawPacket">All of the packet data .. Note it is assumed that this list data is setup such that zero is the first
            ///packet data byte.</param>
            ///<returns>Returns a EventPacket object that represents all of the packet information that was contained in the rawPacket list</returns>
            private static EventPacket DecodeEventPacket(List<byte> rawPacket)
            {
                //Make a packet object to hold the packet data...
                EventPacket packet = new EventPacket();

                //Store away the raw data...
                packet.RawUDFData = rawPacket;

                // The header leaves the enumerator on the content-version byte (offset 6); each
                // MoveNext below advances to the next field.
                ByteEnumerator dataEnumerator = DecodeCommonHeader(packet, rawPacket);

                //Decode LOG ID
                dataEnumerator.MoveNext();
                // Event body layout: log ID at 7, session ID at 8, a four-byte timestamp at 9-12,
                // body checksum at 13.
                packet.LogID = (SessionPacketLogs)(int)dataEnumerator.CurrentByte;

                //Decode SESSION ID
                dataEnumerator.MoveNext();
                packet.SessionID = (int)dataEnumerator.CurrentByte;

                // Decode TIMESTAMP
                dataEnumerator.MoveNext();
                UInt32 scTime = byteManipulator.FourByte(dataEnumerator);
                packet.TimeStamp = scTime.CtimeStructureToDateTime();

                //Decode Body-CRC...
                dataEnumerator.MoveNext();

                byte crcValue = dataEnumerator.CurrentByte;
                // The body checksum covers the header bytes before it; its own byte sits at the
                // offset read just above.
                byte computedCRC = Checksum.Sum(rawPacket, 12);  //Start with Log ID...

                if (crcValue != computedCRC)
                {
                    packet.AddError(UDFParserErrorType.BAD_BODY_CRC, null, crcValue, computedCRC, false);
                }

                //Decode the raw CRC over the packet
                int index = rawPacket.Count - CRC_LENGTH; //The CRC's are at their normal locations at the end of the packet...
                UInt32 rawCRCValue = byteManipulator.TwoByte(rawPacket, index);
                // The raw CRC starts after the body checksum and covers PayloadLength bytes, so
                // the payload begins at offset 14 onward.
                UInt32 CRC = Checksum.CRC16(rawPacket, 13, packet.PayloadLength); //13 is the log id
                if (CRC != rawCRCValue)
                {
                    packet.AddError(UDFParserErrorType.BAD_RAW_PACKET_CRC, null, rawCRCValue, CRC, false);
                }
                return packet;
            }

            ///<summary>
            /// Used to decode the SetConfigRequestPacket object given the data from the packet itself contained within "packetData"
            ///</summary>
            ///<param name="packetData"> A full data packet reperesented as a set of Lists (for multiple log pages).  The first list has
            ///16 bytes in it representing the log objects Identification information, password, and time.. the second list represents the first 32
            ///bytes in the binary destination representation ..the third like the 2nd has the second set of 32 bytes in the binary destination
            ///representation </param>
            ///<returns> Returns the SetConfigRequestPacket object with all the decoded values in an object.  Note this is just the packetData information
            ///this does not do any thing with the CRC information enveloping this data.  That is parsed at a higher level</returns>
            private static SetConfigRequestPacket DecodeSetConfigRequestPacket(List<byte> packetData)
            {
                //Make a packet to hold the packet data...
                SetConfigRequestPacket packet = new SetConfigRequestPacket();

                //Store away the raw data...
                packet.RawUDFData = packetData;

                // With no body fields, the body checksum follows the header directly at offset 7,
                // so the header sum covers six bytes and the payload starts at 8.
                ByteEnumerator dataEnumerator = DecodeCommonHeader(packet, packetData);

                //Decode Body-CRC
                dataEnumerator.MoveNext();

                byte crcValue = dataEnumerator.CurrentByte;
                // Checksum mismatches are recorded as non-fatal errors, so the packet is still
                // returned and kept in the results.
                byte computedCRC = Checksum.Sum(packetData, 6);

                if (crcValue != computedCRC)
                {
                    packet.AddError(UDFParserErrorType.BAD_BODY_CRC, null, crcValue, computedCRC, false);
                }

                //Decode the raw CRC over the packet
                int index = packetData.Count - CRC_LENGTH; //The CRC's are at their normal locations at the end of the packet...
                UInt32 rawCRCValue = byteManipulator.TwoByte(packetData, index);
                UInt32 CRC = Checksum.CRC16(packetData, 7, packet.PayloadLength);
                if (CRC != rawCRCValue)
                {
                    packet.AddError(UDFParserErrorType.BAD_RAW_PACKET_CRC, null, rawCRCValue, CRC, false);
                }

                return packet;
            }

            ///<summary>
            /// Used to decode the GetConfigResponsePacket object given the data from the packet itself contained within "packetData"
            ///</summary>
            ///<param name="packetData"> The raw packet data for the response packet containing all the log enumeration data </param>
            ///<returns> Returns the GetConfigResponsePacket object with all the decoded values in an object.  Note there is no CRC contained
            ///this does not do any thing with the CRC information enveloping this data.  That is parsed at a higher level</returns>
            private static GetConfigResponsePacket DecodeGetConfigResponsePacket(List<byte> packetData)
            {
                //Make a packet to hold the packet data...
                GetConfigResponsePacket packet = new GetConfigResponsePacket();

                //Store away the raw data...
                packet.RawUDFData = packetData;

                // The config status byte at offset 7 shifts the body checksum to 8, hence the sum
                // length of 7 below.
                ByteEnumerator dataEnumerator = DecodeCommonHeader(packet, packetData);

                //Decode CONFIG STATUS
                dataEnumerator.MoveNext();
                packet.ConfigStatus = (ConfigStatusType)(int)dataEnumerator.CurrentByte;

                //Decode Body-CRC...
                dataEnumerator.MoveNext();

                byte crcValue = dataEnumerator.CurrentByte;
                byte computedCRC = Checksum.Sum(packetData, 7);

                if (crcValue != computedCRC)
                {
                    packet.AddError(UDFParserErrorType.BAD_BODY_CRC, null, crcValue, computedCRC, false);
                }

                // A response with no payload carries no raw CRC trailer, so the trailing bytes are
                // only checked when payload is present.
                if (packet.PayloadLength > 0)
                {

                    //Decode the raw CRC over the packet
                    int index = packetData.Count - CRC_LENGTH; //The CRC's are at their normal locations at the end of the packet...
                    UInt32 rawCRCValue = byteManipulator.TwoByte(packetData, index);
                    UInt32 CRC = Checksum.CRC16(packetData, 8, packet.PayloadLength);
                    if (CRC != rawCRCValue)
                    {
                        packet.AddError(UDFParserErrorType.BAD_RAW_PACKET_CRC, null, rawCRCValue, CRC, false);
                    }
                }
                return packet;
            }

            ///<summary>
            ///Used to decode the GetConfigRequestPacket object given the data from the packet itself contained within "packetData"
            ///</summary>
            ///<param name="packetData"> a full set of bytes representing an packet from the log sent to the device as a GetConfig Request Command
            ///just the data portion... no header and not trailer (CRC or otherwise)</param>
            ///<returns> Returns the GetConfigRequestPacket object with all the decoded values in an object.  Note this is just the packetData information
            ///this does not do any thing with the CRC information enveloping this data.  That is parsed at a higher level</returns>
            private static GetConfigRequestPacket DecodeGetConfigRequestPacket(List<byte> packetData)
            {
                //Make a packet to hold the packet data...
                GetConfigRequestPacket packet = new GetConfigRequestPacket();

                //Store away the raw data...
                packet.RawUDFData = packetData;

                ByteEnumerator dataEnumerator = DecodeCommonHeader(packet, packetData);

                //Decode Body-CRC
                dataEnumerator.MoveNext();

                byte crcValue = dataEnumerator.CurrentByte;
                // Same layout as the set-config request: body checksum at offset 7 over the
                // preceding header.
                byte computedCRC = Checksum.Sum(packetData, 6);

                if (crcValue != computedCRC)
                {
                    packet.AddError(UDFParserErrorType.BAD_BODY_CRC, null, crcValue, computedCRC, false);
                }

                //Decode the raw Packet CRC for the entire packet
                int index = packetData.Count - CRC_LENGTH;
                UInt32 rawCRCValue = byteManipulator.TwoByte(packetData, index);
                UInt32 CRC = Checksum.CRC16(packetData, 7, packet.PayloadLength);

                if (CRC != rawCRCValue)
                {
                    packet.AddError(UDFParserErrorType.BAD_RAW_PACKET_CRC, null, rawCRCValue, CRC, false);
                }
                return packet;
            }

            /// <summary>
            /// Used to decode the SetConfigResonse object given the data from the packet itself contained within "packetData"
            /// </summary>
            /// <param name="packetData">Raw data from the x20 pack family packet</param>
            /// <returns>Returns the SetResponsePacket object with all the decoded values in an object</returns>
            public static SetConfigResponsePacket DecodeSetConfigResponsePacket(List<byte> packetData)
            {
                //Make a packet to hold the packet data...
                SetConfigResponsePacket packet = new SetConfigResponsePacket();

                //Store away the raw data...
                packet.RawUDFData = packetData;

                // This decoder checks only the body checksum; no raw packet CRC is read for
                // set-config responses.
                ByteEnumerator dataEnumerator = DecodeCommonHeader(packet, packetData);
                //Decode CONFIG STATUS
                dataEnumerator.MoveNext();
                packet.ConfigStatus = (UDFv1ConfigStatusType)(int)dataEnumerator.CurrentByte;

                //Decode Body-CRC
                dataEnumerator.MoveNext();

                byte crcValue = dataEnumerator.CurrentByte;
                byte computedCRC = Checksum.Sum(packetData, 7);

                if (crcValue != computedCRC)
                {
                    packet.AddError(UDFParserErrorType.BAD_BODY_CRC, null, crcValue, computedCRC, false);
                }
                return packet;
            }

            /// <summary>
            /// Used to decode the UDF common Header from a log packet.
            /// </summary>
            /// <param name="packet">The packet that are decoding</param>
            /// <param name="packetData">The Packet data as a list of bytes.</param>
            /// <returns>Returns a byte enumerator eithause all the route list isn't the best way to pass stuffaround.  This allows the logic outside to figure out
            /// where to start in the next step of packet unpacking.</returns>
            private static ByteEnumerator DecodeCommonHeader(UDFPacket packet, List<byte> packetData)
            {
                // The enumerator walks the same list stored as RawUDFData, so that list must not
                // be changed while decoding.
                ByteEnumerator dataEnumerator = new ByteEnumerator(packetData.GetEnumerator());
                dataEnumerator.MoveNext();
                byte firstbyte = dataEnumerator.CurrentByte;

                // A wrong major version is flagged but decoding continues with the later fields
                // read as usual.
                if (firstbyte != 1) //UDF 1.x
                {
                    packet.AddError(UDFParserErrorType.BAD_MAJOR_VERSION_NUMBER, null, firstbyte, null, false);
                }

                packet.MajorVersion = firstbyte;

                //Decode the packet length
                dataEnumerator.MoveNext();
                // TwoByte reads the big-endian length from offsets 1-2 and leaves the enumerator
                // on its second byte.
                UInt32 packetlength = byteManipulator.TwoByte(dataEnumerator);
                packet.PacketLength = packetlength;

                //Decode the packet type...
                dataEnumerator.MoveNext();

                //Skip the minor version number..we don't need it anymore...
                dataEnumerator.MoveNext();

                //Decode the family
                byte familybyte = dataEnumerator.CurrentByte;
                // MapFamily receives the packet so it can attach its own errors for an
                // unrecognised family value.
                packet.Family = UDFv1Packet.MapFamily(packet, familybyte);

                //Decode the contentversion
                dataEnumerator.MoveNext();
                byte contentversionbyte = dataEnumerator.CurrentByte;
                packet.FamilyContentVersion = contentversionbyte;
                return dataEnumerator;
            }

            //Make a octet/Byte/Word(uint8) manipulator that is ISBigEndian machine
            private static CalveLin.TherapyDataContainers.DataParsing.Common.ByteManipulator byteManipulator = new ByteManipulator(true);
        }
    }
}
