/*
 * A version 3 periodic packet: it keeps the shared periodic layout but reports a four-byte CRC
 * length.
 */
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// A version 3 periodic packet.
    /// </summary>
    public class UDFv3PeriodicPacket : UDFvNPeriodicPacket
    {
        public override int CRCLength
        {
            get
            {
                // This is the same value as the version 3 event and config request packets.
                return 4;
            }
        }
    }
}
