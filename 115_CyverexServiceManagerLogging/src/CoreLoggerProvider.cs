/*
 * Hands out one cached adapter per category name and creates it on the first request. Dispose
 * empties the cache.
 */
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.Logging
{
	internal sealed class CoreLoggerProvider : ILoggerProvider
	{
		private readonly ConcurrentDictionary<string, ILogger> loggers = new ConcurrentDictionary<string, ILogger>();

		public void Dispose() => loggers.Clear();
		
		public ILogger CreateLogger(string categoryName) => loggers.GetOrAdd(categoryName, (category) => new CoreLogAdapter(category));
	}
}
