using System;
using log4net.Core;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Microsoft.Extensions.Logging;
using Cyverex.Agent.ForestRecovery.Common.Contracts.Models.Logging;
using log4net;
using EnsureThat;

namespace Cyverex.Agent.ForestRecovery.Logging
{
	/// <summary>
	/// Bridges Microsoft.Extensions.Logging to log4net. The category is kept in componentName, but
	/// every instance writes to the shared default logger.
	/// </summary>
	internal sealed class CoreLogAdapter : ILogger
	{
		private readonly ILog log;
		private readonly string componentName;

		public CoreLogAdapter(string componentName)
		{
			this.componentName = componentName;

			log = LogManager.GetLogger(LoggerSettings.Repository, LoggerSettings.DefaultName);
		}

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			// Checked before the try, so a null formatter is the only error that reaches the
			// caller.
			EnsureArg.IsNotNull(formatter, nameof(formatter));

			// Any exception from formatting or from log4net is swallowed, so Log never throws past
			// this point.
			try
			{
				var message = formatter(state, exception);
				// Empty messages are dropped even when an exception is attached.
				if (string.IsNullOrEmpty(message))
				{
					return;
				}

				switch (logLevel)
				{
					// log4net has no trace method here, so Trace is written as Debug. Information
					// and any unlisted level go to Info.
					case LogLevel.Trace:
					case LogLevel.Debug:
						log.Debug(message, exception);
						break;

					case LogLevel.Error:
						log.Error(message, exception);
						break;

					case LogLevel.Critical:
						log.Fatal(message, exception);
						break;

					case LogLevel.Warning:
						log.Warn(message, exception);
						break;

					default:
						log.Info(message, exception);
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		public bool IsEnabled(LogLevel logLevel)
		{
			return log.Logger.IsEnabledFor(logLevel.CoreToLog4NetLevel());
		}

		public IDisposable BeginScope<TState>(TState state)
		{
			return null;
		}
	}

	internal static class LevelExtension
	{
		/// <summary>
		/// Array order defines the logLevel values used by the casts below: index 0 is ALL and 6 is
		/// OFF. Both tables must keep the same length and order.
		/// </summary>
		private static readonly string[] log4netLevels = new string[]
		{
			"ALL",
			"DEBUG",
			"INFO",
			"WARN",
			"ERROR",
			"FATAL",
			"OFF"
		};

		private static readonly string[] coreLevels = new[]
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
		/// Case-insensitive lookup. "warn" gives index 3, and an unknown name gives logLevel.OFF.
		/// </summary>
		internal static logLevel FromLog4NetLevel(this string log4netLevel)
		{
			int index = Array.FindIndex(log4netLevels, item => item.Equals(log4netLevel, StringComparison.OrdinalIgnoreCase));
			if (index != -1)
			{
				return (logLevel)index;
			}

			return logLevel.none;
		}

		/// <summary>
		/// A value past the end of the table gives "OFF" instead of throwing.
		/// </summary>
		internal static string ToLog4NetLevel(this logLevel level)
		{
			if (log4netLevels.Length <= (int)level)
			{
				return "OFF";
			}

			return log4netLevels[(int)level];
		}

		internal static logLevel FromCoreLevel(this string level)
		{
			int index = Array.FindIndex(coreLevels, item => item.Equals(level, StringComparison.OrdinalIgnoreCase));
			if (index != -1)
			{
				return (logLevel)index;
			}

			return logLevel.none;
		}

		internal static string ToCoreLevel(this logLevel level)
		{
			if (coreLevels.Length <= (int)level)
			{
				return "OFF";
			}

			return coreLevels[(int)level];
		}

		/// <summary>
		/// None and any unlisted level fall back to Debug.
		/// </summary>
		internal static Level CoreToLog4NetLevel(this LogLevel logLevel)
		{
			switch (logLevel)
			{
				case LogLevel.Error:
					return Level.Error;
				case LogLevel.Information:
					return Level.Info;
				case LogLevel.Warning:
					return Level.Warn;
				case LogLevel.Debug:
					return Level.Debug;
				case LogLevel.Trace:
					return Level.All;
				case LogLevel.Critical:
					return Level.Fatal;
				default:
					return Level.Debug;
			}
		}
	}
}
