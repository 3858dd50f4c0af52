using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;

namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// A version 2 periodic packet.
    /// </summary>
    public class UDFv2PeriodicPacket : UDFvNPeriodicPacket
    {
    }
}
