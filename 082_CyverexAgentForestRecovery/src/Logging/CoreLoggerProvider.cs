using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Cyverex.Agent.ForestRecovery.Logging
{
	internal sealed class CoreLoggerProvider : ILoggerProvider
	{
		private readonly ConcurrentDictionary<string, ILogger> loggers = new();

		public void Dispose()
		{
			loggers.Clear();
		}

		public ILogger CreateLogger(string categoryName)
		{
			// One adapter per category name, reused on later calls. Every adapter writes to the
			// same log4net logger.
			return loggers.GetOrAdd(categoryName, category => new CoreLogAdapter(category));
		}
	}
}
