using System;
using System.Linq;
using CalveLin.TherapyDataContainers;
using CalveLin.TherapyDataContainers.Base;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFv2;
using CalveLin.TherapyDataContainers.DataParsing.UDF.UDFvN;
using CalveLin.TherapyDataContainers.Exception;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyDataContainers.PTD.Events;
using CalveLin.TherapyDataContainers.PTD.Periodic;
using CalveLin.TherapyDataContainers.PTD.Statistics;
using CalveLin.TherapyDataContainers.PTD.Statistics.SessionSummary;
using CalveLin.TherapyParsing.UDF.Decoders;
using Xunit;
using Xunit.Abstractions;

namespace CalveLin.TherapyParsing.UDF.Tests
{
    /// <summary>
    /// Version 2 XPAP logs of family content versions 2 and 4 (FCV 3 for a get config response).
    /// Each session is an auto-CPAP super compliance packet (begin with the prescription, connect
    /// at 60 s, disconnect with the connection statistics at 3660 s, end at 3720 s), its super
    /// compliance details packet and a periodic packet inside the connection.
    /// </summary>
    public class UDFv2XpapLogTests
    {
        private const byte Xpap = (byte)FamilyTypes.XPAPFamily;
        private static readonly DateTime Start1 = new DateTime(2024, 3, 1, 22, 0, 0);
        private static readonly DateTime Start2 = Start1.AddDays(1);

        private readonly ITestOutputHelper output;

        public UDFv2XpapLogTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        [Fact]
        public void Dump()
        {
            foreach (var log in new[] { Fc2Log(), Fc4Log() })
            {
                var (download, ptd) = Decode(log);
                output.WriteLine("invalid {0}", download.InvalidPackets.Count);
                foreach (var p in download.InvalidPackets)
                {
                    output.WriteLine("  {0} {1}", p.PacketType, string.Join("; ", p.Errors.Select(e => e.ErrorType + " " + e.ToString())));
                }

                foreach (var c in download.ConfigPayloads)
                {
                    output.WriteLine("config {0}", c.GetType().Name);
                }

                foreach (TherapySession s in ptd.Sessions)
                {
                    output.WriteLine("session {0} {1} {2} {3} {4} {5} periodic {6}", s.SessionID, s.SessionStartTime, s.Duration, s.TherapyMode, s.StartCondition, s.StopCondition, s.HasPeriodicData);
                    foreach (var e in s.EventLog)
                    {
                        output.WriteLine("  {0} {1} {2}", e.EventRelativeTime, e.GetType().Name, e is SettingsChangeEvent sce ? sce.Type + "=" + sce.Value : e is TherapyEvent te ? te.Type.ToString() : e is StateChangeEvent st ? st.Type.ToString() : e is PressurePointEvent pp ? pp.Type + "=" + pp.Pressure : e is DurationBasedTherapyEvent d ? d.Type + " " + d.Duration : e is FlowEvent f ? f.Type + "=" + f.Value : "");
                    }

                    foreach (var kv in s.Prescription)
                    {
                        output.WriteLine("  rx {0}={1}", kv.Key, kv.Value);
                    }

                    output.WriteLine("  summary {0}", s.TherapyDeviceSummary?.GetType().Name);
                    foreach (MMAPTypes t in Enum.GetValues(typeof(MMAPTypes)))
                    {
                        var v = s.TherapyDeviceSummary.FindStatistic(t);
                        if (v != null)
                        {
                            output.WriteLine("  mmap {0}={1}", t, v.StatValue);
                        }
                    }

                    output.WriteLine("  histogram {0}", s.PressureHistogram == null ? "none" : string.Join(",", s.PressureHistogram.Select(h => h.HistogramPressureType + "@" + h.Pressure)));
                }
            }
        }

        private static byte[] Fc2Log()
        {
            return UdfLog.Log(
                Fc2Session(1, Start1, 95), Fc2Details(1, Start1), Periodic(2, 1, Start1, 5),
                Fc2Session(2, Start2, 105), Fc2Details(2, Start2), Periodic(2, 2, Start2, 5),
                UdfLog.GetConfigResponse(2, Xpap, 3, 0, UdfLog.Log(new byte[] { (byte)XpapFC3ConfigurationParameters.DeviceUsageParameters }, UdfLog.Be16(14), new byte[] { 10, 4, 0x0B }, UdfLog.Be32(20240401), new byte[] { 0x0C })));
        }

        private static byte[] Fc4Log()
        {
            return UdfLog.Log(
                Fc4Session(1, Start1, 95), Fc4Details(1, Start1), Periodic(4, 1, Start1, 2),
                Fc4Session(2, Start2, 105), Fc4Details(2, Start2), Periodic(4, 2, Start2, 2));
        }

        private static (UDFDownload, PatientTherapyDeviceData) Decode(byte[] log)
        {
            var factory = new UnifiedDeviceDataFormatFactory(2);
            var download = (UDFDownload)factory.Create(log);
            var ptd = new PatientTherapyDeviceData();
            factory.Convert(ptd, download);
            return (download, ptd);
        }

        private static byte[] Be16s(params int[] values)
        {
            return UdfLog.Log(values.Select(UdfLog.Be16).ToArray());
        }

        /// <summary>
        /// FCV 2 super compliance: begin (patient button; auto 6.0-15.0, ramp 15 min from 4.0,
        /// flex 2, humidifier 3, resistance 2, altitude 1, auto on/off, zone -5; current 8.0),
        /// disconnect statistics (titrated 7.0-12.0, 90% 11.0, the given average, 2 min / 6 apneas,
        /// 3 NRAH, 1 min large leak, 2 severe snores, 4 hypopneas, 5 flow limitations, leak 40/25/60),
        /// end (patient button, humidifier 3).
        /// </summary>
        private static byte[] Fc2Session(uint id, DateTime start, byte averagePressure)
        {
            var payload = UdfLog.Log(
                new byte[] { (byte)XpapFC2ComplianceEventCodes.SessionBegin, 0x01, 2, 60, 150, 0, 15, 40, 0x82, 0x83, 0x02, 1, 0x50, 0xFB, 80, 80 },
                new[] { (byte)XpapFC2ComplianceEventCodes.PatientConnect }, UdfLog.Be16(60),
                new[] { (byte)XpapFC2ComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new byte[] { 70, 120, 110, averagePressure },
                Be16s(2, 6, 3, 0, 0, 1, 0, 2, 4, 0, 0, 5), new byte[] { 40, 25, 60 },
                new[] { (byte)XpapFC2ComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[] { 1, 0, 0x83 });
            return UdfLog.V2Event(Xpap, 2, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 2 details: 8.0 at the connect, an obstructed apnea begun 20 s before 660 s, 10.0 at
        /// 1260 s, leak 30 with 2 snores at 2460 s, 10.0 at the disconnect, 5 snores at 10.
        /// </summary>
        private static byte[] Fc2Details(uint id, DateTime start)
        {
            var payload = UdfLog.Log(
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(60), new byte[] { 80 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.ObstructedAirwayApnea }, UdfLog.Be16(600), new byte[] { 20 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(600), new byte[] { 100 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.TotalLeak }, UdfLog.Be16(1200), new byte[] { 30, 2 },
                new[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.BiLevelCpapTherapyChange }, UdfLog.Be16(1200), new byte[] { 100 },
                new byte[] { (byte)XpapFC2SuperComplianceDetailsEventCodes.SnoringAtPressure, 0, 100 }, UdfLog.Be16(5));
            return UdfLog.V2Event(Xpap, 2, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 4 super compliance: begin (menu; auto 6.0-15.0, OptiStart off, ramp 15 min from 4.0,
        /// SoftPAP 2, heated tube 3 / humidity 2, mask resistance 2, altitude 1, auto on/off, zone
        /// 5, auto trial 30 days), connect (8.0, heated tube), disconnect (10.0; titrated 7.0-12.0,
        /// 90% 11.0, the given average, 1 min / 4 obstructed and 1 min / 2 clear airway apneas,
        /// 3 severe snores, 5 hypopneas, 1 RERA, 2 flow limitations, leak 40/25/60), end (button;
        /// ambient 22/1 degrees, 45/3 %).
        /// </summary>
        private static byte[] Fc4Session(uint id, DateTime start, byte averagePressure)
        {
            var humidification = new byte[] { 0xA0, 0x09 };
            var payload = UdfLog.Log(
                new byte[] { (byte)XpapFC4ComplianceEventCodes.SessionBegin, 0x01, 0x40, 60, 150, 0, 0, 0, 15, 40, 0x82 }, humidification, new byte[] { 0x10, 1, 0x50, 0x0A, 30 }, new byte[7],
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientConnect }, UdfLog.Be16(60), new byte[] { 80, 0, 0 }, humidification,
                new[] { (byte)XpapFC4ComplianceEventCodes.PatientDisconnect }, UdfLog.Be16(3600), new byte[] { 100, 0, 0, 70, 120, 110, averagePressure },
                Be16s(1, 4, 1, 2, 0, 0, 0, 3, 5, 0, 1, 2), new byte[] { 40, 25, 60 },
                new[] { (byte)XpapFC4ComplianceEventCodes.SessionEnd }, UdfLog.Be16(60), new byte[] { 2, 22, 1, 45, 3 });
            return UdfLog.V2Event(Xpap, 4, (byte)SessionPacketLogs.UdfLogTypeSuperCompliance, id, UdfLog.Time(start), payload);
        }

        /// <summary>
        /// FCV 4 details: 8.0 at the connect, an obstruction begun 10 s before 660 s, leak 30 with
        /// 2 snores and 9.5 average at 1260 s, 10.0 at the disconnect, 5 snores at 10.
        /// </summary>
        private static byte[] Fc4Details(uint id, DateTime start)
        {
            var payload = UdfLog.Log(
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.CPAPPressure }, UdfLog.Be16(60), new byte[] { 80 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.Obstructed }, UdfLog.Be16(600), new byte[] { 10 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.LeakAndSnoreFrequencies }, UdfLog.Be16(600), new byte[] { 30, 2, 95 },
                new[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.CPAPPressure }, UdfLog.Be16(2400), new byte[] { 100 },
                new byte[] { (byte)XpapFC4SuperComplianceDetailsEventCodes.PureSnoreFrequencies, 0, 100 }, UdfLog.Be16(5));
            return UdfLog.V2Event(Xpap, 4, (byte)SessionPacketLogs.UdfLogTypeSuperComplianceDetails, id, UdfLog.Time(start), payload);
        }

        /// <summary>A waveform packet of two 1 s records at 120 s, one channel of the given samples per record.</summary>
        private static byte[] Periodic(byte fcv, uint id, DateTime start, int samples)
        {
            var payload = Enumerable.Range(1, 2 * samples).Select(i => (byte)i).ToArray();
            return UdfLog.Periodic(2, Xpap, fcv, (byte)SessionPacketLogs.UdfLogTypePeriodicWaveform, id, UdfLog.Time(start.AddSeconds(120)), 2, 1, new[] { ((byte)0, samples, (byte)8) }, 0, payload);
        }
    }
}
