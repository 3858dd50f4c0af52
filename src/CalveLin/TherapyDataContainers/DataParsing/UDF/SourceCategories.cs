namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The kind of data source a download or a therapy data set comes from.
    /// </summary>
    public enum SourceCategories
    {
        Unknown,
        Download,
        Update,
        FullDevice,
        PrimaryRemOSDefaultType,
        PrimaryRemOSTestType,
        XPAP,
        XPAPTherapyData,
        Ventilator,
        Encore,
    }
}
