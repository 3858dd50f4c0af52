namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Failure types of a modem can-not-register error.
    /// </summary>
    public enum CftFailureTypes
    {
    }
}
