/*
 * Formats one log line and writes it twice: to System.Diagnostics.Trace with the level as its
 * category, and to standard error prefixed with the level. The three public methods differ only in
 * the level and in whether a source type or exception is passed. Write prepends the source's full
 * name and appends the exception's text on a new line.
 */
using System;
using System.Diagnostics;

namespace Encore.Logger
{
    /// <summary>Writes log messages to the trace listeners and to standard error.</summary>
    public static class Log
    {
        public static void LogInfo(string message)
        {
            Log.Write("INFO", message, null, null);
        }

        public static void LogWarn(string message, Type source)
        {
            Log.Write("WARN", message, source, null);
        }

        public static void LogError(string message, System.Exception exception, Type source)
        {
            Log.Write("ERROR", message, source, exception);
        }

        private static void Write(string level, string message, Type source, System.Exception exception)
        {
            var line = source == null ? message : source.FullName + ": " + message;
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            Trace.WriteLine(line, level);
            // Standard error gets the level in the text itself, because unlike Trace it has no
            // category field.
            Console.Error.WriteLine(level + ": " + line);
        }
    }
}
