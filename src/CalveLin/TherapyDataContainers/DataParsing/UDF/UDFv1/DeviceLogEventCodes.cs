namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Event codes of UDF v1 modem device log records.
    /// </summary>
    public enum DeviceLogEventCodes
    {
        MachineOn,
        ConnectionLost,
        ConnectionResumed,
        ServerUnreachable,
        DestinationServerUnknown,
        UnacceptableConnection
    }
}
