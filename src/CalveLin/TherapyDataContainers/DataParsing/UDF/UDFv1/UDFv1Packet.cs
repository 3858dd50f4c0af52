using CalveLin.TherapyDataContainers.Exception;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// A version 1 packet; used as is for a packet of unknown type.
    /// </summary>
    public class UDFv1Packet : UDFPacket
    {
        public UDFv1Packet()
            : this(PacketTypes.UnknownPacket)
        {
        }

        protected UDFv1Packet(PacketTypes packetType)
            : base(packetType)
        {
        }

        /// <summary>
        /// Maps a version 1 family byte (0 XPAP, 1 modem); any other value is recorded as an
        /// UnknownFamily error on the packet and maps to Unknown.
        /// </summary>
        public static FamilyTypes MapFamily(UDFPacket packet, byte familyByte)
        {
            switch (familyByte)
            {
                case (byte)FamilyTypes.XpapFamilyFC0:
                    return FamilyTypes.XpapFamilyFC0;

                case (byte)FamilyTypes.ModemFamilyFC1:
                    return FamilyTypes.ModemFamilyFC1;

                default:
                    packet.AddError(UDFParserErrorType.UnknownFamily, null, familyByte);
                    return FamilyTypes.Unknown;
            }
        }
    }
}
