namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The status byte of a get config response.
    /// </summary>
    public enum ConfigStatusType
    {
        // The family parsers name the success value differently; those names are aliases.
        Success = 0,
        Ack = Success,
        Ok = Success,
        OK = Success,
        NoError = Success,

        Fail = 1,

        // What the decoders set for a byte no other member names, so no byte value is its own.
        Unknown = -1,
        UNKNOWN = Unknown,
    }
}
