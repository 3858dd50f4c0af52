namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2
{
    /// <summary>
    /// Low tidal volume alarm setting; other values switch it on.
    /// </summary>
    public enum UDFLowTidalVolumeAlarmSetting
    {
        Off = 0
    }
}
