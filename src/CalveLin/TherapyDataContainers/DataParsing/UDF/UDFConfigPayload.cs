namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// A configuration result a download keeps from its config packets.
    /// </summary>
    public abstract class UDFConfigPayload
    {
    }
}
