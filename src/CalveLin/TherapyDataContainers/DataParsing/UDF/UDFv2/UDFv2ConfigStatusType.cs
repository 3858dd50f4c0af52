namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// The status byte of a version 2 set config response.
    /// </summary>
    public enum UDFv2ConfigStatusType
    {
        Success,
        Fail,
        // What the decoders set for a byte no other member names, so no byte value is its own.
        Unknown = -1,
    }
}
