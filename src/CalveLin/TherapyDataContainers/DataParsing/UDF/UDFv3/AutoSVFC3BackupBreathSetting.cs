namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Backup breath modes of an AutoSV (FCV 3) breath rate setting.
    /// </summary>
    public enum AutoSVFC3BackupBreathSetting
    {
        Auto = 0,
        AutoBackupDisabled = 1,
        Set = 2
    }
}
