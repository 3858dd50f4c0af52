namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// The status byte of a version 3 set config response.
    /// </summary>
    public enum UDFv3ConfigStatusType
    {
        Success,
        Fail,
        // What the decoders set for a byte no other member names, so no byte value is its own.
        UNKNOWN = -1,
    }
}
