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

        Unknown = 2,
        UNKNOWN = Unknown,
    }
}
