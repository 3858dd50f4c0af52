using System.Collections.Generic;
using System.Xml.Serialization;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyParsing.BitArgumentParser
{
    /// <summary>
    /// The record formats of one kind of event packet, deserialized from an embedded XML file.
    /// </summary>
    public class FormatConfiguration
    {
        public FormatConfiguration()
        {
            this.Formats = new List<Format>();
        }

        /// <summary>
        /// The formats, one per format ID.
        /// </summary>
        [XmlElement("Format")]
        public List<Format> Formats { get; set; }

        /// <summary>
        /// Gets the format with the given format ID, or null when the file has none.
        /// </summary>
        public Format this[uint formatId]
        {
            get
            {
                return this.Formats.Find(f => f.ID == formatId);
            }
        }

        /// <summary>
        /// Splits the payload of an event packet into data records. Each record is an event ID
        /// byte followed by as many bytes as the packet's event dictionary gives for that ID. When
        /// the format of an ID is longer than one record, the records of that ID that follow are
        /// merged into it until the format is filled. An ID the file has no format for gives a
        /// record without arguments.
        /// </summary>
        public ParsePacketResult ParsePacket(UDFv3EventPacket packet)
        {
            var result = new ParsePacketResult();
            List<byte> data = packet.RawUDFData;
            int position = packet.PayloadStart;
            int end = packet.PayloadStart + packet.PayloadLength;

            while (position < end)
            {
                uint formatId = data[position];
                Format format = this[formatId];
                int formatLength = format == null ? 0 : format.FixedLength;
                var recordBytes = new List<byte>();
                EventDictionaryEntry entry;
                if (!packet.EventDictionary.TryGetValue(data[position], out entry))
                {
                    throw new UdfException("Undeclared event", UDFParserErrorType.UndeclaredEvent, data[position]);
                }

                // The records merged below all carry this same ID, so they share its entry.
                do
                {
                    position++;
                    if (position + (int)entry.EventSize > end)
                    {
                        throw new UdfException("Event runs past the end of the payload", UDFParserErrorType.InvalidData, formatId);
                    }

                    recordBytes.AddRange(data.GetRange(position, (int)entry.EventSize));
                    position += (int)entry.EventSize;
                }
                while (recordBytes.Count < formatLength && position < end && data[position] == formatId);

                var record = new DataRecord { FormatID = formatId };
                if (format != null)
                {
                    if (recordBytes.Count < formatLength)
                    {
                        throw new UdfException("Event shorter than its format", UDFParserErrorType.InvalidData, formatId);
                    }

                    record.Arguments = format.Parse(recordBytes);
                }

                result.DataRecords.Add(record);
            }

            return result;
        }

        /// <summary>
        /// The data records parsed from one packet, in payload order.
        /// </summary>
        public class ParsePacketResult
        {
            public ParsePacketResult()
            {
                this.DataRecords = new List<DataRecord>();
            }

            public List<DataRecord> DataRecords { get; set; }
        }

        /// <summary>
        /// The arguments of one format ID, in the order they are packed in a record.
        /// </summary>
        public class Format
        {
            public Format()
            {
                this.Arguments = new List<Argument>();
            }

            [XmlAttribute]
            public uint ID { get; set; }

            [XmlElement("Argument")]
            public List<Argument> Arguments { get; set; }

            /// <summary>
            /// The number of whole bytes the sized arguments fill.
            /// </summary>
            [XmlIgnore]
            public int FixedLength
            {
                get
                {
                    var bits = 0;
                    foreach (Argument argument in this.Arguments)
                    {
                        bits += argument.Bits;
                    }

                    return (bits + 7) / 8;
                }
            }

            /// <summary>
            /// Splits the bytes of one record into its arguments. The record is read as a bit
            /// stream, most significant bit first. A sized argument gives its value in as many
            /// bytes as it needs, least significant byte first, so BitConverter reads it back on
            /// little-endian machines. An argument without a size takes the rest of the record
            /// from the next whole byte, in record order.
            /// </summary>
            public Dictionary<string, List<byte>> Parse(List<byte> record)
            {
                var arguments = new Dictionary<string, List<byte>>();
                var bitOffset = 0;

                foreach (Argument argument in this.Arguments)
                {
                    var value = new List<byte>();
                    if (argument.Bits == 0)
                    {
                        int start = (bitOffset + 7) / 8;
                        if (start < record.Count)
                        {
                            value.AddRange(record.GetRange(start, record.Count - start));
                        }

                        bitOffset = record.Count * 8;
                    }
                    else
                    {
                        var bytes = new byte[(argument.Bits + 7) / 8];
                        for (int i = 0; i < argument.Bits; i++)
                        {
                            int source = bitOffset + argument.Bits - 1 - i;
                            if (((record[source / 8] >> (7 - (source % 8))) & 1) != 0)
                            {
                                bytes[i / 8] |= (byte)(1 << (i % 8));
                            }
                        }

                        value.AddRange(bytes);
                        bitOffset += argument.Bits;
                    }

                    arguments.Add(argument.Name, value);
                }

                return arguments;
            }

            /// <summary>
            /// Tells whether the indicator bit that the named argument declares is set in that
            /// argument's parsed bytes.
            /// </summary>
            public bool IsReservedIndicatorOn(byte[] argumentBytes, string argumentName)
            {
                Argument argument = this.Arguments.Find(a => a.Name == argumentName);
                int bit = argument.IndicatorBit;
                return ((argumentBytes[bit / 8] >> (bit % 8)) & 1) != 0;
            }
        }

        /// <summary>
        /// One named argument of a format.
        /// </summary>
        public class Argument
        {
            public Argument()
            {
                this.IndicatorBit = -1;
            }

            [XmlAttribute]
            public string Name { get; set; }

            /// <summary>
            /// The size in bits; 0 or absent means the rest of the record.
            /// </summary>
            [XmlAttribute]
            public int Bits { get; set; }

            /// <summary>
            /// The bit of the argument's value, 0 being the least significant, that flags a
            /// reserved indicator; -1 when it has none.
            /// </summary>
            [XmlAttribute]
            public int IndicatorBit { get; set; }
        }
    }
}
