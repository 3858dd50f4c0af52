namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// The error IDs of the Encore family FCV 0 error log.
    /// </summary>
    public enum EncoreFC0ErrorIDs
    {
    }
}
