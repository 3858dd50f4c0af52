namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Comfort type of a UDF v1 XPAP comfort-type record.
    /// </summary>
    public enum ComfortType
    {
        Flex,
        CmodeON
    }
}
