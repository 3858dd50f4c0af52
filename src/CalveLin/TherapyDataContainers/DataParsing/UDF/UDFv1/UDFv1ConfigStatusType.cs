namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The status byte of a version 1 set config response.
    /// </summary>
    public enum UDFv1ConfigStatusType
    {
        OK,
        Fail,
    }
}
