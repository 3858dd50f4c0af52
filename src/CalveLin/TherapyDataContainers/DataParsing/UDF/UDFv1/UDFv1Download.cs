namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The download of a version 1 UDF log.
    /// </summary>
    public class UDFv1Download : UDFDownload
    {
    }
}
