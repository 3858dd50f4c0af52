namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Failure types of a modem can-not-logon error.
    /// </summary>
    public enum CfeFailureTypes
    {
    }
}
