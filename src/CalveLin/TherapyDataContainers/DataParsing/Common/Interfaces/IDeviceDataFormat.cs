namespace CalveLin.TherapyDataContainers.DataParsing.Common.Interfaces
{
    /// <summary>
    /// Device data decoded from one device format, before conversion to patient therapy data.
    /// </summary>
    public interface IDeviceDataFormat
    {
    }
}
