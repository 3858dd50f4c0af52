using System;
using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// A decoded UDF packet: its common header, raw bytes, checksums and the errors found in it.
    /// </summary>
    public abstract class UDFPacket : IComparable<UDFPacket>
    {
        public const byte SupportedMajorVersion2 = 2;
        public const byte SupportedMajorVersion3 = 3;

        /// <summary>
        /// The six header bytes (version, two length bytes, type, family, content version) and the
        /// header BCC.
        /// </summary>
        public const int ShortestPossiblePacketSize = 7;

        private readonly UDFParserErrors errors = new UDFParserErrors();

        private readonly List<RawEvent> rawEvents = new List<RawEvent>();

        protected UDFPacket(PacketTypes packetType)
        {
            this.PacketType = packetType;
            this.Family = FamilyTypes.Unknown;
        }

        /// <summary>
        /// Content versions accepted for the XPAP family (2 to 6).
        /// </summary>
        public static class DreamstationAutoFamilyContent
        {
            public const byte CompliantOnlyA0002187Version = 2;
            public const byte CompliantOnlyA0002187PluSVersion = 3;
            public const byte CompliantOnlyA0002670Version = 4;
            public const byte CompliantOnlyA0002670PlusSVersion = 5;
            public const byte Pluto = 6;
        }

        /// <summary>
        /// Content versions accepted for the sensor family (0 and 1).
        /// </summary>
        public static class DreamstationBipapFamilyContent
        {
            public const byte BasicA0002115Version = 0;
            public const byte QualityOfSleepA0002018Version = 1;
        }

        /// <summary>
        /// The content version accepted for the Encore family (0).
        /// </summary>
        public static class DreamstationCpapFamilyContent
        {
            public const byte VersionA0001650 = 0;
        }

        /// <summary>
        /// Content versions accepted for the AutoSV family (0 to 3).
        /// </summary>
        public static class DreamstationSingleLevelFamilyContent
        {
            public const byte BasicA0002116Version = 0;
            public const byte CpapCheckA0001876Version = 1;
            public const byte PapA0002175Version = 2;
            public const byte PapCheckA0001869Version = 3;
        }

        /// <summary>
        /// Content versions accepted for the ventilator family (0 to 6).
        /// </summary>
        public static class DreamstationSiteDataFamilyContent
        {
            public const byte VersionA0004190 = 0;
            public const byte VersionA0003897 = 1;
            public const byte VersionA0001438 = 2;
            public const byte VersionA0002036 = 3;
            public const byte VersionA0002246 = 4;
            public const byte VersionA0002487 = 5;
            public const byte VersionA0004184 = 6;
        }

        public uint MajorVersion { get; set; }

        /// <summary>
        /// The whole packet length, header and trailer included.
        /// </summary>
        public uint PacketLength { get; set; }

        public PacketTypes PacketType { get; private set; }

        public FamilyTypes Family { get; set; }

        public byte FamilyContentVersion { get; set; }

        public List<byte> RawUDFData { get; set; }

        /// <summary>
        /// Offset of the first payload byte in RawUDFData.
        /// </summary>
        public int PayloadStart { get; set; }

        /// <summary>
        /// The bytes between PayloadStart and the CRC; zero when the packet ends before a CRC.
        /// </summary>
        public int PayloadLength
        {
            get
            {
                return Math.Max(0, (int)this.PacketLength - this.PayloadStart - this.CRCLength);
            }
        }

        /// <summary>
        /// Length in bytes of the CRC that closes the packet.
        /// </summary>
        public virtual int CRCLength
        {
            get
            {
                return 2;
            }
        }

        public uint RecordedHeaderBCC { get; set; }

        public uint ComputedHeaderBCC { get; set; }

        public uint? RecordedCRC { get; set; }

        public uint? ComputedCRC { get; set; }

        public bool ContainsWaveformData { get; set; }

        public List<RawEvent> RawEvents
        {
            get
            {
                return this.rawEvents;
            }
        }

        public UDFParserErrors Errors
        {
            get
            {
                return this.errors;
            }
        }

        public void AddError(UDFParserErrorType errorType, string message = null, object value = null, object expectedValue = null, bool isFatal = false)
        {
            this.errors.Add(new UDFParserError(errorType, message, value, expectedValue, isFatal));
        }

        /// <summary>
        /// Orders by packet type, then within a type as the type defines (session packets by log,
        /// so sessions come before what is added to them, then by time).
        /// </summary>
        public int CompareTo(UDFPacket other)
        {
            var result = this.PacketType.CompareTo(other.PacketType);
            if (result == 0)
            {
                result = this.CompareWithinType(other);
            }

            return result;
        }

        protected virtual int CompareWithinType(UDFPacket other)
        {
            return 0;
        }
    }
}
