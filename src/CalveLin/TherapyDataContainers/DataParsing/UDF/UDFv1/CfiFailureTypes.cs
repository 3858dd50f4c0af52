namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Failure types of a modem can-not-initialize error.
    /// </summary>
    public enum CfiFailureTypes
    {
    }
}
