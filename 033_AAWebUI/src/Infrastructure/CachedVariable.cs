/*
 * Lazily caches a factory's result and recomputes it when the value is null or older than the
 * refresh period. Staleness is checked outside the lock and again inside it, so one thread runs
 * the factory per expiry. A factory exception is stored and rethrown, and the previous value is
 * kept.
 */
using System;

namespace AAWebUI.Infrastructure
{
	internal class CachedVariable<T> where T : class
	{
		private readonly Func<T> _getFunc;
		private readonly TimeSpan _refreshPeriod;

		private readonly object _sync = new object();

		private T _cachedValue;
		private DateTime _lastRequested;
		private DateTime _lastUpdated;
		private Exception _lastError;

		public CachedVariable(Func<T> getFunc, TimeSpan refreshPeriod)
		{
			if (getFunc == null) throw new ArgumentNullException(nameof(getFunc));
			_getFunc = getFunc;
			_refreshPeriod = refreshPeriod;
		}

		public T Value => GetCachedValue();

		private T GetCachedValue()
		{
			Refresh();
			return _cachedValue;
		}

		private void Refresh()
		{
			if (_cachedValue == null || _lastUpdated + _refreshPeriod < DateTime.Now)
			{
				lock (_sync)
				{
					if (_cachedValue == null || _lastUpdated + _refreshPeriod < DateTime.Now)
					{
						_lastRequested = DateTime.Now;
						try
						{
							_cachedValue = _getFunc();
							// Set only after a successful call, so a thrown factory leaves the
							// entry stale and the next read retries.
							_lastUpdated = DateTime.Now;
							_lastError = null;
						}
						catch (Exception exc)
						{
							_lastError = exc;
							throw;
						}
					}
				}
			}
		}
	}
}
