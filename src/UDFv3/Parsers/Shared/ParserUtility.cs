using CalveLin.TherapyParsing.BitArgumentParser;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace CalveLin.TherapyParsing.UDF.Decoders.UDFv3.Parsers.Shared
{
    internal static class ParserUtility
    {
        /// <summary>
        /// Loads an embedded XML resource from the manifest.  Should only need to be called by a static constructor in a parser.
        /// This will deserialize the whole XML file, so if you include every configured parser in a single Xml file, then you
        /// only need to call this once, and can use the XML configurations for everything.
        /// </summary>
        /// <param name="resourceLocation">A string describing the resource for easy retreival.  This will be of the form
        /// [Namespace].[Name of Resource].  For example, CalveLin.TherapyParsing.UDF.Decoders.UDFv2.Configuration.Formats.DreamStationConfiguration.xml.</param>
        /// <returns>The FormatConfiguration class to enable access to the UDF parsing code in the XML.</returns>
        public static FormatConfiguration LoadConfigResource(string resourceLocation)
        {
            // The serializer is built for FormatConfiguration, so the resource's root element must
            // match that type or Deserialize throws InvalidOperationException.
            XmlSerializer serializer = new XmlSerializer(typeof(FormatConfiguration));
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // If no resource has this exact name, GetManifestResourceStream returns null and
            // Deserialize fails, so the name must match the namespace path and file name exactly.
            return (FormatConfiguration)serializer.Deserialize(_assembly.GetManifestResourceStream(resourceLocation));
        }
    }
}
