namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// Event codes of UDF v1 modem error log records.
    /// </summary>
    public enum ErrorLogEventCodes
    {
        SevereConnectionFailure,
        CanNotRegister,
        CanNotLogon,
        CanNotInitialize
    }
}
