using System;

namespace Encore.Utilities
{
    /// <summary>Converts raw device values to .NET types.</summary>
    public static class Conversions
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>A 32-bit ctime (seconds since 1970-01-01 00:00:00) as a DateTime.</summary>
        public static DateTime CtimeStructureToDateTime(this uint ctime)
        {
            return Conversions.epoch.AddSeconds(ctime);
        }
    }
}
