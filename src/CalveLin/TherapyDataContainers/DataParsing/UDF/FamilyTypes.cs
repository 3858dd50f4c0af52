namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The device family byte (offset 4) of a UDF packet.
    /// </summary>
    public enum FamilyTypes
    {
        // The version 2 and 3 header check accepts only the DreamStation names, so they alias the
        // families UDFvNParser handles; each has exactly that family's content versions (XPAP 2-6,
        // ventilator 0-6, AutoSV 0-3, sensor 0-1, Encore 0). The version 3 waveform parser looks
        // its channels up under ForFamily (FCV 6), QSeriesAndNirvana (FCV 3) and CSeries (FCV 6),
        // the order in which UDFvNParser routes XPAP FCV 6, AutoSV FCV 3 and ventilator FCV 6 to it.
        XpapFamilyFC0 = 0,
        XPAPFamily = XpapFamilyFC0,
        DreamStationAuto = XPAPFamily,
        ForFamily = XPAPFamily,

        ModemFamilyFC1 = 1,

        VentilatorFamily = 2,
        DreamStationSiteData = VentilatorFamily,
        CSeries = VentilatorFamily,

        AutoSVFamily = 3,
        DreamStationSingleLevel = AutoSVFamily,
        QSeriesAndNirvana = AutoSVFamily,

        SensorFamily = 4,
        DreamStationBipap = SensorFamily,

        EncoreFamily = 5,
        DreamStationCpap = EncoreFamily,

        Humidifier = 6,
        Unknown = 7,
    }
}
