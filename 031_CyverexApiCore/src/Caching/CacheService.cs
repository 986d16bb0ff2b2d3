/*
 * Caches values in a named in-memory cache with absolute expiry, storing a lazy wrapper so the
 * loader runs after the key is claimed.
 */
using Cyverex.Api.Core.Contracts;
using System;

namespace Cyverex.Api.Core.Caching
{
  internal sealed class CacheService : ICacheService
  {
    internal const string DefaultExpirationPeriodSeconds = "10";

    private readonly System.Runtime.Caching.MemoryCache memoryCache;

    private readonly int expirationPeriodSeconds;

    public CacheService(int expirationPeriodSeconds)
    {
      memoryCache = new System.Runtime.Caching.MemoryCache("CAObjects");
      this.expirationPeriodSeconds = expirationPeriodSeconds;
    }

    public T GetOrAdd<T>(string key, Func<T> getItem)
    {
      var newValue = new CacheItemEx<T>(getItem);
      // Returns null when our wrapper was stored; otherwise it returns the existing entry, and our
      // unused wrapper is discarded without loading.
      var oldValue = memoryCache.AddOrGetExisting(key, newValue, GetCacheItemPolicy()) as CacheItemEx<T>;

      return (oldValue ?? newValue).GetValue();
    }

    private System.Runtime.Caching.CacheItemPolicy GetCacheItemPolicy()
    {
      // Expiry counts from insertion and is never extended by reads.
      return new System.Runtime.Caching.CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(expirationPeriodSeconds) };
    }
  }
}
