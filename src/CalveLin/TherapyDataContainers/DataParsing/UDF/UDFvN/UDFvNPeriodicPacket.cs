using System.Collections.Generic;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// A version 2 or 3 periodic packet: records of interleaved channel samples.
    /// </summary>
    public abstract class UDFvNPeriodicPacket : UDFSessionPacket
    {
        protected UDFvNPeriodicPacket()
            : base(PacketTypes.Periodic)
        {
            this.ChannelDescriptors = new List<ChannelDescriptor>();
        }

        /// <summary>
        /// How one channel is stored in each record.
        /// </summary>
        public struct ChannelDescriptor
        {
            public uint ChannelTypeCode { get; set; }

            public uint SamplesPerDataRecord { get; set; }

            public uint BitsPerSample { get; set; }
        }

        public uint NumberOfDataRecords { get; set; }

        public uint SecondsPerDataRecord { get; set; }

        public uint NumberOfChannels { get; set; }

        public List<ChannelDescriptor> ChannelDescriptors { get; set; }

        public uint CompressionScheme { get; set; }
    }
}
