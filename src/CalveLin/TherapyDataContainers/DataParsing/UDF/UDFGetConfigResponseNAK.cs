namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// A get config response that carried no data, with its status.
    /// </summary>
    public class UDFGetConfigResponseNAK : UDFConfigPayload
    {
        public ConfigStatusType ConfigStatus { get; set; }
    }
}
