/*
 * Declares what each UDF version family provides: creating its download container, decoding log
 * data and set-config responses, and filtering a download down to essential therapy data as bytes.
 */
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using System.Collections.Generic;

namespace CalveLin.TherapyParsing.UDF.Decoders
{
    public abstract class UDFVersionedFamilyFactory
    {
        public abstract UDFPacket DecodeSetConfigResponse(List<byte> configResponse);
        public abstract List<UDFPacket> DecodeLogPackets(byte[] logData);
        public abstract void Initialize(byte[] logData, out UDFDownload udfDownload);
        public abstract List<byte> FilterUDFDownToEssentialTherapyData(UDFDownload udfDownload);
    }
}
