namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The device family byte (offset 4) of a UDF packet.
    /// </summary>
    public enum FamilyTypes
    {
        // The version 2 and 3 header check accepts only the DreamStation names, so they alias the
        // families UDFvNParser handles; each has exactly that family's content versions (XPAP 2-6,
        // ventilator 0-6, AutoSV 0-3, sensor 0-1, Encore 0).
        XpapFamilyFC0 = 0,
        XPAPFamily = XpapFamilyFC0,
        DreamStationAuto = XPAPFamily,

        ModemFamilyFC1 = 1,

        VentilatorFamily = 2,
        DreamStationSiteData = VentilatorFamily,

        AutoSVFamily = 3,
        DreamStationSingleLevel = AutoSVFamily,

        SensorFamily = 4,
        DreamStationBipap = SensorFamily,

        EncoreFamily = 5,
        DreamStationCpap = EncoreFamily,

        ForFamily = 6,
        QSeriesAndNirvana = 7,
        CSeries = 8,
        Humidifier = 9,
        Unknown = 10,
    }
}
