namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Setting IDs of an XPAP (FCV 6) canned message settings packet.
    /// </summary>
    public enum XpapFC06CannedMsgArgumentSize
    {
        GCS = 0x00,
        EFEMS = 0x01,
        CMTIDS = 0x14,
        CONS = 0x15,
        CMS = 0x16,
        DTS = 0x17,
        RS = 0x18
    }
}
