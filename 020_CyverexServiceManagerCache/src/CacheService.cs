namespace Cyverex.ServiceManager.Cache
{
    using System;
    using System.Threading.Tasks;

    using EnsureThat;
    using log4net;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.Options;

    using Cyverex.ServiceManager.Cache.Contracts;

    /// <summary>
    /// Defines the <see cref="CacheService" />.
    /// </summary>
    public sealed class CacheService : ICacheService
    {
        /// <summary>
        /// Defines the logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Defines the cache.
        /// </summary>
        private readonly IMemoryCache cache;

        /// <summary>
        /// Defines the defaultAbsoluteTimeout.
        /// </summary>
        private readonly TimeSpan defaultAbsoluteTimeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheService"/> class.
        /// </summary>
        /// <param name="cache">The cache<see cref="IMemoryCache"/>.</param>
        /// <param name="cacheSettings">The cacheSettings<see cref="IOptions{CacheSettings}"/>.</param>
        /// <param name="logger">The logger<see cref="ILog"/>.</param>
        public CacheService(IMemoryCache cache, IOptions<CacheSettings> cacheSettings, ILog logger)
        {
            // The logger is not checked, so a null logger only fails later when an evicted
            // disposable item is logged.
            EnsureArg.IsNotNull(cache, nameof(cache));
            EnsureArg.IsNotNull(cacheSettings, nameof(cacheSettings));

            this.cache = cache;
            this.logger = logger;

            // Settings are read once here, so a later change to the bound options does not affect
            // this instance.
            defaultAbsoluteTimeout = cacheSettings.Value.AbsoluteExpiration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheService"/> class.
        /// </summary>
        /// <param name="cache">The cache<see cref="IMemoryCache"/>.</param>
        /// <param name="cacheSettings">The cacheSettings<see cref="CacheSettings"/>.</param>
        /// <param name="logger">The logger<see cref="ILog"/>.</param>
        public CacheService(IMemoryCache cache, CacheSettings cacheSettings, ILog logger)
        {
            EnsureArg.IsNotNull(cache, nameof(cache));
            EnsureArg.IsNotNull(cacheSettings, nameof(cacheSettings));

            this.cache = cache;
            this.logger = logger;

            // Same rule as the options constructor, for callers that build settings directly
            // rather than through dependency injection.
            defaultAbsoluteTimeout = cacheSettings.AbsoluteExpiration;
        }

        /// <summary>
        /// The Add.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="T"/>.</param>
        /// <param name="neverExpires">The neverExpires<see cref="bool"/>.</param>
        public void Add<T>(string key, T value, bool neverExpires = false)
        {
            // An existing entry under the same key is replaced, and the replaced value goes
            // through the eviction callback, which disposes it if it is disposable and not still cached.
            cache.Set(key, value, neverExpires ? this.GetNeverExpiredOptions() : this.GetAbsoluteOptions(defaultAbsoluteTimeout));
        }

        /// <summary>
        /// Sets the absolute expiration.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="T"/>.</param>
        /// <param name="timeout">The timeout<see cref="TimeSpan"/>.</param>
        /// <returns>The <see cref="T"/>.</returns>
        public T SetAbsolute<T>(string key, T value, TimeSpan timeout) =>
            cache.Set(key, value, this.GetAbsoluteOptions(timeout == default ? defaultAbsoluteTimeout : timeout));

        /// <summary>
        /// Sets the sliding expiration.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="T"/>.</param>
        /// <param name="timeout">The timeout<see cref="TimeSpan"/>.</param>
        /// <returns>The <see cref="T"/>.</returns>
        public T SetSlide<T>(string key, T value, TimeSpan timeout) =>
            cache.Set(key, value, this.GetSlidingOptions(timeout));

        /// <summary>
        /// Sets the never expired entry.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="T"/>.</param>
        /// <returns>The <see cref="T"/>.</returns>
        public T SetPermanent<T>(string key, T value) =>
            cache.Set(key, value, this.GetNeverExpiredOptions());

        /// <summary>
        /// The TryGetValue.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="value">The value<see cref="T"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool TryGetValue<T>(string key, out T value) =>
            cache.TryGetValue(key, out value);

        /// <summary>
        /// The Get.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <returns>The <see cref="T"/>.</returns>
        public T Get<T>(string key)
        {
            EnsureArg.IsNotNull(key, nameof(key));

            // A missing key, or a stored value that is not a T, yields default(T) rather than an
            // exception.
            cache.TryGetValue(key, out T value);
            return value;
        }

        /// <summary>
        /// The GetOrAdd.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        /// <param name="loadFunc">The loadFunc<see cref="Func{T}"/>.</param>
        /// <param name="neverExpires">The neverExpires<see cref="bool"/>.</param>
        /// <returns>The <see cref="T"/>.</returns>
        public T GetOrAdd<T>(string key, Func<T> loadFunc, bool neverExpires = false)
        {
            EnsureArg.IsNotNull(key, nameof(key));

            // With a null loadFunc a miss returns default(T) and stores nothing, so the next call
            // misses again.
            if (!cache.TryGetValue(key, out T value) && loadFunc != null)
            {
                // Check and set are not atomic: two callers that miss together both run loadFunc,
                // and the later Set replaces and disposes the earlier value.
                value = loadFunc();
                cache.Set(key, value, neverExpires ? this.GetNeverExpiredOptions() : this.GetAbsoluteOptions(defaultAbsoluteTimeout));
            }

            return value;
        }

        public async Task<T> GetOrAddSlideAsync<T>(string key, Func<Task<T>> factory, TimeSpan timeout)
        {
            // GetOrCreateAsync does not lock either, so concurrent misses may each run the
            // factory.
            return await cache.GetOrCreateAsync(key, async entry =>
            {
                // If the factory throws, no entry is stored and the exception reaches the caller.
                var cached = await factory();
                // Options are applied after the await, so the entry is committed only when the
                // factory succeeds; a zero timeout is rejected by the sliding setter rather than
                // replaced by the default.
                entry.SetOptions(this.GetSlidingOptions(timeout));
                return cached;
            });
        }

        public async Task<T> GetOrAddAbsoluteAsync<T>(string key, Func<Task<T>> factory, TimeSpan timeout)
        {
            return await cache.GetOrCreateAsync(key, async entry =>
            {
                var cached = await factory();
                // A default TimeSpan (zero) falls back to the configured absolute timeout, as in
                // SetAbsolute.
                entry.SetOptions(this.GetAbsoluteOptions(timeout == default ? defaultAbsoluteTimeout : timeout));
                return cached;
            });
        }

        public async Task<T> GetOrAddPermanentAsync<T>(string key, Func<Task<T>> factory)
        {
            return await cache.GetOrCreateAsync(key, async entry =>
            {
                var cached = await factory();
                entry.SetOptions(this.GetNeverExpiredOptions());
                return cached;
            });
        }

        public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory, bool neverExpires = false)
        {
            EnsureArg.IsNotNull(key, nameof(key));

            // Unlike the other async loaders, this path sets no eviction callback, so a disposable
            // value stored here is not disposed on eviction.
            return await cache.GetOrCreateAsync(key, async entry =>
            {
                if (neverExpires)
                {
                    // NeverRemove only guards against compaction under memory pressure; Remove and
                    // replacement still evict the entry.
                    entry.SetPriority(CacheItemPriority.NeverRemove);
                }
                else
                {
                    entry.SetAbsoluteExpiration(defaultAbsoluteTimeout);
                }

                return await factory();
            });
        }

        /// <summary>
        /// The Remove.
        /// </summary>
        /// <param name="key">The key<see cref="string"/>.</param>
        public void Remove(string key)
        {
            EnsureArg.IsNotNull(key, nameof(key));

            cache.Remove(key);
        }

        /// <summary>
        /// Gets the Count.
        /// </summary>
        public int Count => (cache as MemoryCache)?.Count ?? 0;

        /// <summary>
        /// The GetAbsoluteOptions.
        /// </summary>
        /// <returns>The <see cref="MemoryCacheEntryOptions"/>.</returns>
        private MemoryCacheEntryOptions GetAbsoluteOptions(TimeSpan timeout) =>
            CreateOptions().SetAbsoluteExpiration(timeout);

        /// <summary>
        /// The GetSlidingOptions.
        /// </summary>
        /// <returns>The <see cref="MemoryCacheEntryOptions"/>.</returns>
        private MemoryCacheEntryOptions GetSlidingOptions(TimeSpan timeout) =>
            CreateOptions().SetSlidingExpiration(timeout);

        /// <summary>
        /// The GetNeverExpiredOptions.
        /// </summary>
        /// <returns>The <see cref="MemoryCacheEntryOptions"/>.</returns>
        private MemoryCacheEntryOptions GetNeverExpiredOptions() =>
            CreateOptions().SetPriority(CacheItemPriority.NeverRemove);

        /// <summary>
        /// The CreateOptions.
        /// </summary>
        /// <returns>The <see cref="MemoryCacheEntryOptions"/>.</returns>
        private MemoryCacheEntryOptions CreateOptions() => new MemoryCacheEntryOptions()
                .RegisterPostEvictionCallback(PostEvictionCallback);

        /// <summary>
        /// The PostEvictionCallback.
        /// </summary>
        /// <param name="key">The key<see cref="object"/>.</param>
        /// <param name="value">The value<see cref="object"/>.</param>
        /// <param name="reason">The reason<see cref="EvictionReason"/>.</param>
        /// <param name="state">The state<see cref="object"/>.</param>
        private void PostEvictionCallback(object key, object value, EvictionReason reason, object state)
        {
            // The callback runs on a cache thread, where an exception would go unobserved, so
            // failures are only logged.
            try
            {
                // The cache owns disposable values: a caller still holding one after eviction
                // holds a disposed object.
                if (value is IDisposable disposable
                    && !(reason == EvictionReason.Replaced && cache.TryGetValue(key, out object current) && ReferenceEquals(current, value)))
                {
                    disposable.Dispose();
                    this.logger.Info($"Evicted item {key} is disposed");
                }
            }
            catch (Exception ex)
            {
                this.logger.Info($"Failed to dispose an evicted item {key} : {ex.Message}");
            }
        }
    }
}
