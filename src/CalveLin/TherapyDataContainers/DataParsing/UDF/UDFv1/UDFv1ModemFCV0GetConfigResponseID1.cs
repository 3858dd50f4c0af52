namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv1
{
    /// <summary>
    /// The modem GPRS settings a version 1 get config response reports.
    /// </summary>
    public class UDFv1ModemFCV0GetConfigResponseID1 : UDFConfigPayload
    {
        public string AccessPointName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
