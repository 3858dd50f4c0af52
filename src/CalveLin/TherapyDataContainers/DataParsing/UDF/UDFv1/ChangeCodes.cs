namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Kinds of level an autodata change reports.
    /// </summary>
    public enum ChangeCodes
    {
        StatePressureChange,
        EndPressureChange,
        FlowChange
    }
}
