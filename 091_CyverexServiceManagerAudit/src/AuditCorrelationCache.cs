/*
 * Records, in a shared cache, which audit log events are already tied to change records or are
 * being held back from correlation, with entries keyed by matcher and event id. Three kinds of
 * entry sit under separate key prefixes: matched entries holding record ids, timed entries that
 * exclude until a deadline, and counted entries that exclude until enough distinct discovery runs
 * have seen the event. CheckExcludedEventAsync reads all three and reports exclusion as soon as
 * one of them excludes. A further entry kind, keyed by record id alone, counts attempts to match a
 * record, and the string overload of SetEventRecordAsync removes that entry. Entries are created
 * on first use through get-or-add calls, and each carries its own expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit
{
    public class AuditCorrelationCache : IAuditCorrelationCache
    {
        private readonly ICacheService cacheService;
        private readonly TimeSpan defaultDelayedTimeout;
        private readonly TimeSpan defaultReuseTimeout;
        private readonly TimeSpan defaultUnmatchedTimeout;
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public AuditCorrelationCache(
            IOptions<AuditSettings> settings,
            ICacheService cacheService,
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.cacheService = cacheService;
            // Falls back to 30 minutes for delayed entries and 10 minutes for matched entries when
            // the settings do not supply a value.
            this.defaultDelayedTimeout = settings.Value?.DefaultCacheTimeout ?? TimeSpan.FromMinutes(30);
            this.defaultReuseTimeout = settings.Value?.DefaultReuseTimeout ?? TimeSpan.FromMinutes(10);
            // Unmatched-record entries always get one hour; no setting overrides it.
            this.defaultUnmatchedTimeout = TimeSpan.FromHours(1);
        }

        /// <summary>
        /// Looks up the matched, timed and counted entries in that order and returns true at the
        /// first one that excludes. It returns false when none exist or none exclude. A counted
        /// entry gets this run id before it is tested, so the test can flip. For example, with
        /// maxAttempts 3 and runs {A, B}, a check from run C makes the count 3, which is not below
        /// 3, so that entry no longer excludes.
        /// </summary>
        public Task<bool> CheckExcludedEventAsync(GraphObject logEvent, string discoveryRunId, string matcher)
        {
            var eventId = logEvent.GetId();
            foreach (var item in GetCachedItems(eventId, matcher))
            {
                if (item is CorrelationCountedItem counted && counted.IsExcluded())
                {
                    counted.AddDiscoveryRunId(discoveryRunId);
                }

                if (item.IsExcluded())
                {
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Marks the event as matched to the record. Unlike the string overload further down, it
        /// leaves any unmatched-record entry for that record in place.
        /// </summary>
        public async Task SetEventRecordAsync(RecordInitiator recordInitiator, string matcher)
        {
            var item = await GetCacheMatchedItemAsync(recordInitiator.EventId, matcher);
            item.AddRecord(recordInitiator.RecordId);
        }

        public async Task<bool> SetTimedExculsionAsync(GraphObject logEvent, TimeSpan timeout, string matcher)
        {
            var eventId = logEvent.GetId();
            var created = logEvent.Get<DateTime>("createdDateTime");
            // Raises the requested timeout to at least the default. A request for 5 minutes with a
            // 30-minute default becomes 30 minutes.
            timeout = TimeSpan.FromMilliseconds(Math.Max(timeout.TotalMilliseconds, defaultDelayedTimeout.TotalMilliseconds));
            // Age is measured from the event's createdDateTime against UtcNow. Events older than
            // the timeout get no entry and are not excluded.
            if (DateTime.UtcNow - created > timeout)
            {
                logger.Debug($"Audit cache: igrnoring correlation timeout. Timeout: {timeout} Matcher: {matcher} Event: {logEvent}");
                return false;
            }

            // An existing timed entry keeps its first deadline, so repeated calls do not extend
            // it. A new entry's deadline and its cache lifetime are both the timeout, counted from
            // now.
            var item = await GetCacheTimedItemAsync(logEvent.GetId(), timeout, matcher);
            return item.IsExcluded();
        }

        public async Task<bool> SetCountedExculsionAsync(GraphObject logEvent, string discoveryRunId,
            int maxAttempts, string matcher)
        {
            var eventId = logEvent.GetId();
            var created = logEvent.Get<DateTime>("createdDateTime");
            // Events older than the default delayed timeout get no counted entry and are reported
            // as not excluded.
            if (DateTime.UtcNow - created > defaultDelayedTimeout)
            {
                logger.Debug(
                    $"Audit cache: igrnoring correlation timeout. Count: {maxAttempts} Matcher: {matcher} Event: {logEvent}");
                return false;
            }

            // A new entry starts with this run id already counted. With maxAttempts 1 or less it
            // never excludes.
            var item = await GetCacheCountedItemAsync(eventId, discoveryRunId, maxAttempts, matcher);
            if (!item.IsExcluded())
            {
                return false;
            }

            // The run id is added and then the entry is tested again. With maxAttempts 2: run A
            // creates {A} and returns true, A again stays {A} and returns true, and run B makes
            // {A, B} and returns false.
            item?.AddDiscoveryRunId(discoveryRunId);

            return item.IsExcluded();
        }

        /// <summary>
        /// Once the record is matched, its unmatched-attempt entry is dropped, so
        /// GetUnmatchedRecordAsync returns null for it afterwards.
        /// </summary>
        public async Task SetEventRecordAsync(string eventId, string recordId, string matcher)
        {
            var item = await GetCacheMatchedItemAsync(eventId, matcher);
            item.AddRecord(recordId);
            await RemoveUnmatchedRecordAsync(recordId);
        }

        public async Task SetUnmatchedRecordAsync(string recordId)
        {
            var key = $"audr_{recordId}";

            // The one-hour lifetime is passed only when the entry is created. Later attempts reuse
            // the existing entry and only update its counters.
            var item = await cacheService.GetOrAddAbsoluteAsync(key, () => Task.FromResult(new RecordMatchCacheItem()), defaultUnmatchedTimeout);
            item.SetMatchAttempt();
        }

        public Task RemoveUnmatchedRecordAsync(string recordId)
        {
            var key = $"audr_{recordId}";
            cacheService.Remove(key);
            return Task.CompletedTask;
        }

        public Task<RecordMatchInfo> GetUnmatchedRecordAsync(string recordId)
        {
            var key = $"audr_{recordId}";
            cacheService.TryGetValue<RecordMatchCacheItem>(key, out var item);
            // Yields null when no attempt has been recorded for the record, or when its entry has
            // expired.
            return Task.FromResult<RecordMatchInfo>(item);
        }

        /// <summary>
        /// Does not use the cache. It queries change records remotely by initiator and audit log
        /// id, and returns true when at least one is found.
        /// </summary>
        public async Task<bool> CheckEventAssignedAsync(GraphObject logEvent)
        {
            var eventId = logEvent.GetId();
            var initiator = logEvent.Get<string>("initiatorId");
            var item = await FindEventRecordsAsync(initiator, eventId);
            return item.IsExcluded();
        }

        /// <summary>
        /// Builds the matched, timed and counted keys for one event and drops missing ones. ToArray
        /// runs every lookup before the caller starts iterating.
        /// </summary>
        private IEnumerable<CorrelationCacheItem> GetCachedItems(string eventId, string matcher)
        {
            return new[]
                {
                    $"audm_{matcher}_{eventId}",
                    $"audt_{matcher}_{eventId}",
                    $"audc_{matcher}_{eventId}"
                }
                .Select(key =>
                {
                    cacheService.TryGetValue<CorrelationCacheItem>(key, out var item);
                    return item;
                }).Where(a => a != null).ToArray();
        }

        private Task<CorrelationMatchedItem> GetCacheMatchedItemAsync(string eventId, string matcher)
        {
            var key = $"audm_{matcher}_{eventId}";
            return cacheService.GetOrAddAbsoluteAsync(key, () => Task.FromResult(new CorrelationMatchedItem()),
                defaultReuseTimeout);
        }

        /// <summary>
        /// The timed entry's cache lifetime is the same span as its own exclusion window.
        /// </summary>
        private Task<CorrelationTimeoutItem> GetCacheTimedItemAsync(string eventId, TimeSpan timeout, string matcher)
        {
            var key = $"audt_{matcher}_{eventId}";
            return cacheService.GetOrAddAbsoluteAsync(key, () => Task.FromResult(new CorrelationTimeoutItem(timeout)),
                timeout);
        }

        private Task<CorrelationCountedItem> GetCacheCountedItemAsync(string eventId, string discoveryRunId,
            int maxAttempts, string matcher)
        {
            var key = $"audc_{matcher}_{eventId}";
            return cacheService.GetOrAddAbsoluteAsync(key,
                () => Task.FromResult(new CorrelationCountedItem(discoveryRunId, maxAttempts)), defaultDelayedTimeout);
        }

        // ReSharper disable once UnusedMethodReturnValue.Local
        private Task RemoveCacheCountedItemAsync(string eventId, string matcher)
            => RemoveCacheItemAsync($"audc_{matcher}_{eventId}");

        // ReSharper disable once UnusedMethodReturnValue.Local
        private Task RemoveCacheTimedItemAsync(string eventId, string matcher)
            => RemoveCacheItemAsync($"audt_{matcher}_{eventId}");

        private Task RemoveCacheItemAsync(string key)
        {
            cacheService.Remove(key);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shares its key with the two-argument overload. It seeds a missing entry from the remote
        /// change-record search instead of an empty set, and its expiry is sliding rather than
        /// absolute.
        /// </summary>
        private Task<CorrelationMatchedItem> GetCacheMatchedItemAsync(string initiatorId, string eventId,
            string matcher)
        {
            var key = $"audm_{matcher}_{eventId}";
            return cacheService.GetOrAddSlideAsync(key,
                () => FindEventRecordsAsync(initiatorId, eventId), defaultReuseTimeout);
        }

        private async Task<CorrelationMatchedItem> FindEventRecordsAsync(string initiatorId, string eventId)
        {
            // Single quotes are doubled to escape them inside the quoted filter literals. A null
            // id becomes an empty literal, because interpolating null yields an empty string.
            var filter =
                $"initiatorId eq '{initiatorId?.Replace("'", "''")}' and auditLogId eq '{eventId?.Replace("'", "''")}'";

            // Only the id field is requested, since only record ids are kept in the matched entry.
            var items = await requestService.SearchAllAsync(GraphPath.ChangeRecords, new[] { "id" },
                new[] { new FilterOption(filter) }, ExecutionFlow.Remote);

            return new CorrelationMatchedItem(items.Select(a => a.GetId()));
        }
    }

    /// <summary>
    /// Base type for correlation entries. IsExcluded returning true means the event should be
    /// skipped for now.
    /// </summary>
    abstract class CorrelationCacheItem
    {
        protected CorrelationCacheItem()
        {
        }

        internal abstract bool IsExcluded();
    }

    class CorrelationMatchedItem : CorrelationCacheItem
    {
        internal CorrelationMatchedItem(IEnumerable<string> ids)
        {
            Records = ids.ToHashSet();
        }

        internal CorrelationMatchedItem()
        {
            Records = new HashSet<string>();
        }

        private HashSet<string> Records { get; }

        internal void AddRecord(string id)
        {
            // Locks around the HashSet because it is not thread-safe and the entry can be updated
            // by several callers.
            lock (this)
            {
                Records.Add(id);
            }
        }

        internal override bool IsExcluded()
        {
            lock (this)
            {
                // Excludes once at least one record id has been added.
                return Records.Count > 0;
            }
        }
    }

    class CorrelationTimeoutItem : CorrelationCacheItem
    {
        private readonly DateTime timeLimit;

        internal CorrelationTimeoutItem(TimeSpan timeout)
        {
            // The deadline is fixed in UTC when the entry is built and never moves.
            this.timeLimit = DateTime.UtcNow + timeout;
        }

        internal override bool IsExcluded() => DateTime.UtcNow < timeLimit;
    }

    class CorrelationCountedItem : CorrelationCacheItem
    {
        private int maxAttemtps;

        internal CorrelationCountedItem(string discoveryId, int maxAttemtps)
            : this(maxAttemtps)
        {
            DicoveryIds.Add(discoveryId);
        }

        internal CorrelationCountedItem(int maxAttemtps)
        {
            this.maxAttemtps = maxAttemtps;
            DicoveryIds = new HashSet<string>();
        }

        private HashSet<string> DicoveryIds { get; }

        internal void AddDiscoveryRunId(string id)
        {
            lock (this)
            {
                DicoveryIds.Add(id);
            }
        }

        internal override bool IsExcluded()
        {
            lock (this)
            {
                // Excludes while fewer than maxAttempts distinct run ids have been seen. Adding
                // the same run id twice does not raise the count.
                return DicoveryIds.Count < this.maxAttemtps;
            }
        }
    }

    /// <summary>
    /// Read-only view of one record's match attempts. Its setters are protected, so only
    /// RecordMatchCacheItem changes them.
    /// </summary>
    public class RecordMatchInfo
    {
        public DateTime FirstRunTime { get; protected set; }
        public DateTime LastRunTime { get; protected set; }
        public int Attempts { get; protected set; }
    }

    class RecordMatchCacheItem : RecordMatchInfo
    {
        internal void SetMatchAttempt()
        {
            lock (this)
            {
                // The first attempt sets both times to the same instant, and later attempts move
                // only LastRunTime. Calls at t1 and t2 give First t1, Last t2 and Attempts 2.
                if (Attempts == 0)
                {
                    FirstRunTime = DateTime.UtcNow;
                    LastRunTime = FirstRunTime;
                }
                else
                {
                    LastRunTime = DateTime.UtcNow;
                }

                Attempts++;
            }
        }
    }
}
