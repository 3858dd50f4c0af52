/*
 * Lists the sources device data can come from, from manual, on-device and playback sources to
 * per-family UDF packet kinds. Values are implicit and count up from unknown at 0, so inserting or
 * reordering a member renumbers every later name.
 */
namespace CalveLin.TherapyDataContainers.Base
{
    /// <summary>
    /// Where the device data came from.
    /// </summary>
    public enum DeviceDataSource
    {
        unknown,
        ManualCheckAgent,
        SmartData,
        OnDevice,
        PlaybackData,
        PlaybackRun,
        UdfXTFamilyPacketGeneratedTherapyData,
        UdfXTFamilyPacketSummaryDataInformVentilator,
        UdfXSFamilyPacketGeneratedTherapyData,
        UdfXSFamilyPacketSummaryDataInformVentilator,
        PR0100FamilyPacketFirmware,
        BDV4FamilyPacketFirmware,
        BDV4FamilyPacketLimitedFunctionalityFirmware,
        PRSystemOneFamilyPacketGeneratedTherapyData,
        XpapMerlinFamilyPacketUnknownData,
        XpapMerlinFamilyPacketGeneratedTherapyData,
        PRSystemOneFamilyPacketUnknownData,
        EncoreFamilyPacketFirmware,
        XpapYodaFamilyPacketUnknownData,
        XpapYodaFamilyPacketGeneratedTherapyData,
        DreamStation2FamilyPacketUnknownData,
        DreamStation2FamilyPacketGeneratedTherapyData,
        DreamStationFamilyPacketUnknownData,
        DreamStationFamilyPacketSummaryDataInformVentilator,
        /// <summary>
        /// Unknown aliases unknown, so both names parse to 0 and default(DeviceDataSource) matches
        /// either.
        /// </summary>
        Unknown = unknown
    }
}
