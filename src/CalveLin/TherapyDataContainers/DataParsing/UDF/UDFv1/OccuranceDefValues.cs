namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Kinds of breathing event an autodata occurrence counts.
    /// </summary>
    public enum OccuranceDefValues
    {
        Obs,
        Cent,
        HIp,
        FL,
        LL,
        UA,
        VS,
        ObsApp,
        VB,
        RERA
    }
}
