namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN
{
    /// <summary>
    /// The download of a version 2 or 3 UDF log.
    /// </summary>
    public class UDFvNDownload : UDFDownload
    {
    }
}
