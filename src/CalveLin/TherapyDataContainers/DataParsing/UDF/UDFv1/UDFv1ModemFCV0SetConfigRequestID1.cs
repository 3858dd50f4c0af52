namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The modem GPRS settings a version 1 set config request sends.
    /// </summary>
    public class UDFv1ModemFCV0SetConfigRequestID1 : UDFConfigPayload
    {
        public string AccessPointName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
