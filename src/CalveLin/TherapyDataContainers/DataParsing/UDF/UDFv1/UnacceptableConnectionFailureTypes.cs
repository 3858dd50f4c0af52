namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Failure types of a modem unacceptable-connection record.
    /// </summary>
    public enum UnacceptableConnectionFailureTypes
    {
    }
}
