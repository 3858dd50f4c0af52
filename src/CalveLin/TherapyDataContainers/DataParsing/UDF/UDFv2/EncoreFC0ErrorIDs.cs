namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// TODO
    /// </summary>
    public enum EncoreFC0ErrorIDs
    {
    }
}
