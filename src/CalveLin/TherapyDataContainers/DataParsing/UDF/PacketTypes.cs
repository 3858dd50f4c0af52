namespace CalveLin.TherapyDataContainers.DataParsing.UDF
{
    /// <summary>
    /// The packet type byte (offset 3) of a UDF packet.
    /// </summary>
    public enum PacketTypes
    {
        // The decoders, the parsers of each version and the format factory name the same values
        // differently; names that share a value are aliases of one packet type.
        Invalid = 0,
        UnknownPacket = Invalid,

        Event = 1,
        EventPacket = Event,
        SessionPackets = Event,
        UdfPacketTypeEvent = Event,
        Session = Event,

        Periodic = 2,
        UdfPacketTypePeriodic = Periodic,
        Waveform = Periodic,

        DataRequestForConfigRequest = 3,
        GetConfigRequestPacket = DataRequestForConfigRequest,
        GetPropertyRequestPackets = DataRequestForConfigRequest,
        UdfPacketTypeGetConfigRequest = DataRequestForConfigRequest,
        Episode = DataRequestForConfigRequest,

        DataRequestForConfigResponse = 4,
        GetConfigResponsePacket = DataRequestForConfigResponse,
        GetPropertyResponsePackets = DataRequestForConfigResponse,
        UdfPacketTypeGetConfigResponse = DataRequestForConfigResponse,
        Events = DataRequestForConfigResponse,

        ConfigChangeRequest = 5,
        SetConfigRequestPacket = ConfigChangeRequest,
        SetPropertyRequestPackets = ConfigChangeRequest,
        UdfPacketTypeSetConfigRequest = ConfigChangeRequest,
        AlertEvents = ConfigChangeRequest,

        ConfigChangeResponse = 6,
        SetConfigResponsePacket = ConfigChangeResponse,
        SetPropertyResponsePackets = ConfigChangeResponse,
        UdfPacketTypeSetConfigResponse = ConfigChangeResponse,
        Alarms = ConfigChangeResponse,

        DownloadSummary = 7,
    }
}
