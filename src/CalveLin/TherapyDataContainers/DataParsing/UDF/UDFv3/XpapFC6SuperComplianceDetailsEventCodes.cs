/*
 * Names the format ID of each record in a super compliance details packet, so casting a read ID to
 * this enum picks the record kind.
 */
namespace CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv3
{
    /// <summary>
    /// Format IDs of the records of an XPAP (FCV 6) super compliance details packet.
    /// </summary>
    public enum XpapFC6SuperComplianceDetailsEventCodes
    {
        CpapPressure = 0,
        BipapPressure = 1,
        AdaptiveThresholdPressure = 2,
        ClearAirwayEvent = 3,
        PleurisyEvent = 4,
        StartOfEscalatingRelief = 5,
        StartOfPressureRelief = 6,
        StartOfRampEvent = 7,
        LengthOfEpisodeEvent = 8,
        EndOfEventHeaderBlock = 9,
        StartOfNonVariableEvents = 10,
        SortedPressureEventBlock_60_Sec = 11,
        SortedPressureEventBlock_2_Sec = 12,
        SortedPressureEventBlock_0_1_Sec = 13,
        AverageLeakAndSnoreCounts = 14,
        SortedSnoreEvents = 15,
        /// <summary>
        /// Values jump from 15 to 19, so 16, 17 and 18 have no name here; such an ID casts to an
        /// unnamed value and Enum.IsDefined is false for it.
        /// </summary>
        MicroPIPacketEvent = 19,
        StartOfChirpOnEvent = 20,
        StartOfChirpOffEvent = 21,
        /// <summary>
        /// None is 22, the value after the last named ID, not 0.
        /// </summary>
        None = 22
    }
}
