namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Backup breath modes of a ventilator (FCV 6) breath rate setting.
    /// </summary>
    public enum VentFC6BackupBreathSetting
    {
        Auto = 0,
        AutoBackupDisabled = 1,
        Set = 2
    }
}
