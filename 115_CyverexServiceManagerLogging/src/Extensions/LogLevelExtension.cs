/*
 * Converts between logging level forms. Framework level names map to logLevel by their position in
 * a fixed name table, and framework LogLevel values map to log4net levels.
 */
using System;
using Microsoft.Extensions.Logging;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

namespace Cyverex.ServiceManager.Logging.Extensions
{
    static partial class LogLevelExtension
    {
        /// <summary>
        /// A name's index is cast straight to logLevel, so the positions here must match logLevel's
        /// numeric values; e.g. "warning" matches index 3 and returns (logLevel)3.
        /// </summary>
        private static string[] coreLevels = new string[]
        {
            "Trace",
            "Debug",            
            "Information",
            "Warning",
            "Error",
            "Critical",
            "None",
        };

        /// <summary>
        /// Unknown or null names map to logLevel.none.
        /// </summary>
        internal static logLevel FromCoreLevel(this string level)
        {
            var index = Array.FindIndex(coreLevels,
                item => item.Equals(level, StringComparison.OrdinalIgnoreCase));
            if (index != -1)
                return (logLevel)index;            
            return logLevel.none;
        }

        internal static string ToCoreLevel(this logLevel level)
        {
            // Values of 7 or more fall past the table and return "OFF" rather than indexing out of
            // range.
            if (coreLevels.Length <= (int)level)
                return "OFF";
            return coreLevels[(int)level];
        }

        internal static log4net.Core.Level CoreToLog4NetLevel(this LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Error:
                    return log4net.Core.Level.Error;
                case LogLevel.Information:
                    return log4net.Core.Level.Info;
                case LogLevel.Warning:
                    return log4net.Core.Level.Warn;
                case LogLevel.Debug:
                    return log4net.Core.Level.Debug;
                case LogLevel.Trace:
                    // Trace maps to All so that nothing is filtered.
                    return log4net.Core.Level.All;
                case LogLevel.Critical:
                    return log4net.Core.Level.Fatal;
            }

            // LogLevel.None and any other value not listed above end up as Debug.
            return log4net.Core.Level.Debug;
        }
    }
}
