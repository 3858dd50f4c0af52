/*
 * Reads the UDF log file named by the single argument, decodes it with a factory chosen from the
 * log's first byte, and prints packet counts and errors, device diagnostics, per-session details
 * and the size of the essential-data extract. The factory is used in order: Initialized is checked
 * before Create, and the UDFDownload from Create feeds both Convert, which fills a
 * PatientTherapyDeviceData, and FilterUDFDownToEssentialTherapyData. It returns 0 on success, 1
 * when the factory or the packet split fails, and 2 on a wrong argument count.
 */
using System;
using System.IO;
using System.Linq;
using CalveLin.TherapyDataContainers.DataParsing.UDF;
using CalveLin.TherapyDataContainers.PTD;
using CalveLin.TherapyParsing.UDF.Decoders;

namespace DecodeLog
{
    /// <summary>
    /// Decodes the UDF log named on the command line and prints what it holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DecodeLog <udf log file>");
                return 2;
            }

            byte[] log = File.ReadAllBytes(args[0]);
            // An empty file passes null as the version instead of failing on log[0] here.
            byte? version = log.Length > 0 ? log[0] : (byte?)null;
            var factory = new UnifiedDeviceDataFormatFactory(version);
            if (!factory.Initialized)
            {
                Console.Error.WriteLine("The factory is not initialized for UDF major version {0}.", version);
                return 1;
            }

            // A null result passes the cast and is caught below, but a non-null result that is not
            // a UDFDownload throws InvalidCastException here.
            var download = (UDFDownload)factory.Create(log);
            if (download == null)
            {
                Console.Error.WriteLine("The log could not be split into packets.");
                return 1;
            }

            // Convert fills this empty container in place, and the sessions printed below come
            // from it rather than from the download.
            var ptd = new PatientTherapyDeviceData();
            factory.Convert(ptd, download);
            var essential = factory.FilterUDFDownToEssentialTherapyData(download);

            Console.WriteLine("Valid packets: {0}", download.ValidPackets.Count);
            Console.WriteLine("Invalid packets: {0}", download.InvalidPackets.Count);
            foreach (var packet in download.InvalidPackets)
            {
                foreach (var error in packet.Errors)
                {
                    Console.WriteLine("  {0}: {1} (value {2}, expected {3}) {4}", packet.PacketType, error.ErrorType, error.Value, error.ExpectedValue, error.Message);
                }
            }

            Console.WriteLine("Device diagnostics: {0}", download.DeviceDiagnostics.Count);
            foreach (var diagnostic in download.DeviceDiagnostics)
            {
                Console.WriteLine("  {0} code 0x{1:X2} at {2:u}", diagnostic.Category, diagnostic.Code, diagnostic.Timestamp);
            }

            foreach (TherapySession session in ptd.Sessions)
            {
                Console.WriteLine("Session {0}: start {1:u}, duration {2}, mode {3}, variant {4}",
                    session.SessionID, session.SessionStartTime, session.Duration, session.TherapyMode, session.TherapyModeVariant);
                // Events are counted by runtime class name, giving one line for each event class
                // present in the session.
                foreach (var group in session.EventLog.GroupBy(e => e.GetType().Name))
                {
                    Console.WriteLine("  {0}: {1}", group.Key, group.Count());
                }

                foreach (var setting in session.Prescription)
                {
                    Console.WriteLine("  setting {0} = {1}", setting.Key, setting.Value);
                }

                var summary = session.TherapyDeviceSummary;
                if (summary != null)
                {
                    Console.WriteLine("  summary {0}:", summary.GetType().Name);
                    // Every value of each statistic enum is tried and only those FindStatistic
                    // finds are printed, so FindStatistic runs twice for each printed value.
                    foreach (var type in Enum.GetValues(typeof(MMAPTypes)).Cast<MMAPTypes>().Where(t => summary.FindStatistic(t) != null))
                    {
                        Console.WriteLine("    {0} = {1}", type, summary.FindStatistic(type).StatValue);
                    }

                    foreach (var type in Enum.GetValues(typeof(CounterTypes)).Cast<CounterTypes>().Where(t => summary.FindStatistic(t) != null))
                    {
                        Console.WriteLine("    {0} = {1}", type, summary.FindStatistic(type).StatValue);
                    }

                    foreach (var type in Enum.GetValues(typeof(TimeAtTypes)).Cast<TimeAtTypes>().Where(t => summary.FindStatistic(t) != null))
                    {
                        Console.WriteLine("    {0} = {1}", type, summary.FindStatistic(type).StatValue);
                    }
                }
            }

            Console.WriteLine("Essential bytes: {0}", essential.Count);
            return 0;
        }
    }
}
