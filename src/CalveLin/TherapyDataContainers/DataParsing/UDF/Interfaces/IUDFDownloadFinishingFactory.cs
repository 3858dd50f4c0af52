namespace CalveLin.TherapyDataContainers.DataParsing.UDF.Interfaces
{
    /// <summary>
    /// Adds decoded packets to a download and completes it once all are in.
    /// </summary>
    public interface IUDFDownloadFinishingFactory
    {
        void AddToDownload(UDFDownload udfDownload, UDFPacket packet);

        void FinalizeDownload(UDFDownload udfDownload);
    }
}
