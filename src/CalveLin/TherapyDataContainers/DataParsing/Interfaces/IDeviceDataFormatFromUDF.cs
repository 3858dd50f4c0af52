using System.Collections.Generic;
using CalveLin.TherapyDataContainers.DataParsing.Common.Interfaces;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.PTD;

namespace CalveLin.TherapyDataContainers.DataParsing.Interfaces
{
    /// <summary>
    /// Decodes UDF logs into device data and converts that into patient therapy data.
    /// </summary>
    public interface IDeviceDataFormatFromUDF
    {
        bool Initialized { get; set; }

        IDeviceDataFormat Create(byte[] logData);

        void Convert(PatientTherapyDeviceData ptd, IDeviceDataFormat ddf);

        UDFPacket DecodeSetConfigResponse(List<byte> configResponse);

        List<byte> FilterUDFDownToEssentialTherapyData(IDeviceDataFormat ddf);
    }
}
