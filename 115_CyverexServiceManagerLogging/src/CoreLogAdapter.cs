/*
 * Adapts Microsoft.Extensions.Logging to log4net. Every adapter writes through the one logger
 * named by LoggerSettings.DefaultName in LoggerSettings.Repository, whatever category it was
 * created for. Log formats the message and drops null or empty text. It maps Trace and Debug to
 * Debug, maps Warning, Error and Critical to Warn, Error and Fatal, and sends every other level to
 * Info. A null formatter throws before the try block; any failure while formatting or writing is
 * swallowed.
 */
using Cyverex.ServiceManager.Logging.Contracts.Settings;
using Cyverex.ServiceManager.Logging.Extensions;

using log4net;

using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.Logging
{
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
			EnsureThat.EnsureArg.IsNotNull(formatter, nameof(formatter));

			try
			{
				string message = formatter(state, exception);
				if (!String.IsNullOrEmpty(message))
				{
					switch (logLevel)
					{
						case LogLevel.Trace:
                        case LogLevel.Debug:
							log.Debug(message, exception);
							break;
						case LogLevel.Information:
						default:
							log.Info(message, exception);
							break;
						case LogLevel.Warning:
							log.Warn(message, exception);
							break;
						case LogLevel.Error:
							log.Error(message, exception);
							break;
						case LogLevel.Critical:
							log.Fatal(message, exception);
							break;
					}
				}
			}
			catch (Exception)
			{
				// Failed to write into log. Do nothing
			}
		}

        public bool IsEnabled(LogLevel logLevel)
            => log.Logger.IsEnabledFor(logLevel.CoreToLog4NetLevel());
		
		public IDisposable BeginScope<TState>(TState state) => null;
    }
}
