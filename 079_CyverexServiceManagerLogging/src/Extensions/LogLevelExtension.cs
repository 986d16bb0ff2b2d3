/*
 * Maps between logLevel and log4net level names by position in a single array: a logLevel's
 * integer value indexes the name, and a name's index becomes the logLevel, so the array order is
 * tied to logLevel's numbering.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;

namespace Cyverex.ServiceManager.Logging.Extensions
{
	public static partial class LogLevelExtension
	{
		private static readonly string[] log4netLevels = new string[] { "ALL", "DEBUG", "INFO", "WARN", "ERROR", "FATAL", "OFF" };

		public static logLevel FromLog4NetLevel(this string log4netLevel)
		{
			var i = Array.FindIndex(log4netLevels, item => item.Equals(log4netLevel, StringComparison.OrdinalIgnoreCase));

			// Matching ignores case, so "warn" gives index 3; unknown names give logLevel.none.
			if (i != -1)
				return (logLevel)i;
			else
				return logLevel.none;
		}

		public static string ToLog4NetLevel(this logLevel level)
		{
			// Values at or past the array length (7) return "OFF".
			if (log4netLevels.Length <= (int)level)
				return "OFF";

			return log4netLevels[(int)level];
		}

	}
}
