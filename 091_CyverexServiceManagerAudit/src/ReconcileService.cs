/*
 * Tracks when reconciliation last ran for each system and audit log type, and keeps a cache of
 * recently saved event ids so repeated events can be left out. The reconciliation time is stored
 * as a named service setting through the request service. GetReconcileTimeAsync reads that time
 * through GetLastTimeAsync and decides whether a reconciliation is due and from which time. A
 * caller that acts on a non-null result then calls UpdateLastTimeAsync to record the run. SetSaved
 * writes the cache lists, keyed by source id and record type, that FilterSaved and IsSaved read,
 * and it does its read, merge and write of each list under one lock.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Audit
{
    [Injectable(typeof(IReconcileService))]
    internal sealed class ReconcileService : IReconcileService
    {
        /// <summary>
        /// Filled with the system id and then the log type, so system "abc" with type unified gives
        /// "AuditReconciliation_abc_unified"; GetSettingsAsync and the create branch of
        /// UpdateLastTimeAsync both build it this way, so a created setting is found again by name.
        /// </summary>
        const string settingNameTemplate = "AuditReconciliation_{0}_{1}";

        /// <summary>
        /// Per cache key, SetSaved keeps only the newest this many entries by event time; older ids
        /// drop out and FilterSaved no longer recognises them.
        /// </summary>
        const int maxEntriesPerSystem = 3000;

        private readonly ILog logger;

        private readonly AuditSettings settings;

        private readonly ICacheService cacheService;

        private readonly IRequestService requestService;

        private readonly ISchema schema;

        /// <summary>
        /// Serialises the read, merge and write in SetSaved so two concurrent calls for the same
        /// key cannot overwrite each other's additions; FilterSaved and IsSaved read without it.
        /// </summary>
        readonly object locker = new object();

        public ReconcileService(
            ILog logger,
            ICacheService cacheService,
            IRequestService requestService,
            IOptions<AuditSettings> settings,
            ISchema schema)
        {
            this.logger = logger;
            this.cacheService = cacheService;
            this.requestService = requestService;
            // A missing options wrapper or value falls back to default settings, so settings is
            // never null when AuditRetentionPeriod is read.
            this.settings = settings?.Value ?? new AuditSettings();
            this.schema = schema;
        }

        /// <summary>
        /// Window and period are hours. Disabled reconciliation, or a window or period under 1,
        /// gives null. With no recorded run the whole retention period is read back; otherwise a
        /// run is due once period hours have passed since the last one. Example: last run 10:00,
        /// period 24, window 48, now 11:00 the next day: 10:00 plus 24h is already past, so the
        /// result is now minus 48h.
        /// </summary>
        public async Task<DateTime?> GetReconcileTimeAsync(
            string systemId,
            auditLogType logType,
            bool reconcileEnabled,
            int window,
            int period)
        {
            if (window < 1 || period < 1 || !reconcileEnabled)
            {
                return default;
            }

            var lastTime = await GetLastTimeAsync(
                systemId,
                logType);
            if (lastTime == null)
            {
                // No run recorded yet for this system and type, so the read reaches back the full
                // retention period rather than just the window.
                var fromTime = DateTime.UtcNow.Subtract(settings.AuditRetentionPeriod);
                logger.Warn($"No last reconciliation. Type: {logType} System: {systemId} From time: {fromTime}");
                return fromTime;
            }

            if (window == 0)
            {
                return default;
            }

            var nextTime = lastTime?.Add(TimeSpan.FromHours(period));
            // A null result means no reconciliation this time, and collection runs from its normal
            // position.
            if (nextTime < DateTime.UtcNow)
            {
                // Measured back from the current time, not from the last run.
                var fromTime = DateTime.UtcNow - TimeSpan.FromHours(window);
                logger.Warn($"Last reconciliation: {lastTime} Type: {logType} System: {systemId} From time: {fromTime}");
                return fromTime;
            }

            return default;
        }

        public async Task<DateTime?> GetLastTimeAsync(
            string systemId,
            auditLogType logType)
        {
            var setting = await GetSettingsAsync(
                systemId,
                logType);
            // The value must be a reconsileSettingValue; a missing setting, a missing value or any
            // other shape gives null, which GetReconcileTimeAsync treats as never reconciled.
            return (setting?.Get("value") as reconsileSettingValue)?.lastReconcileDateTime;
        }

        /// <summary>
        /// Stores the current UTC time as the last run. An existing setting found by name has its
        /// value replaced; otherwise a new setting is created under the templated name.
        /// </summary>
        public async Task UpdateLastTimeAsync(
            string systemId,
            auditLogType logType)
        {
            var setting = await GetSettingsAsync(
                systemId,
                logType);
            if (setting != null)
            {
                setting.value = new reconsileSettingValue
                {
                    logType = logType,
                    lastReconcileDateTime = DateTime.UtcNow,
                    systemId = systemId
                };
                // The existing setting is addressed by the settings root path plus its own id.
                await requestService.UpdateAsync(
                    new[]
                    {
                        GraphPath.RootSettings,
                        setting.GetId()
                    },
                    setting);
            }
            else
            {
                var value = new reconsileSettingValue
                {
                    logType = logType,
                    lastReconcileDateTime = DateTime.UtcNow,
                    systemId = systemId
                };

                var name = string.Format(settingNameTemplate, systemId, logType);
                setting = new serviceSetting
                {
                    name = name,
                    value = value
                };
                await requestService.CreateAsync(
                    GraphPath.RootSettings,
                    setting);
            }
        }

        /// <summary>
        /// Drops events whose originalId is already in the cache list for their source and record
        /// type. Grouping by cache key fetches each list once, and groups with no list pass through
        /// whole. The output array is ordered by group, so events from different keys may come out
        /// in a different order than they went in.
        /// </summary>
        public IEnumerable<auditLogEvent> FilterSaved(IEnumerable<auditLogEvent> events)
        {
            var result = Array.Empty<auditLogEvent>().AsEnumerable();
            foreach (var grp in events.GroupBy(item => GetCacheKey(item.sourceId, item.recordType)))
            {
                var entries = cacheService.Get<IEnumerable<CacheEntry>>(grp.Key);
                if (entries != null)
                {
                    result = result.Concat(grp.Where(item => !entries
                        .Any(entry => entry.EventId == item.originalId)));
                }
                else
                {
                    result = result.Concat(grp);
                }
            }

            return result.ToArray();
        }

        public bool IsSaved(
            string sourceId,
            int recordType,
            string nativeEventId)
        {
            var entries = cacheService.Get<IEnumerable<CacheEntry>>(GetCacheKey(sourceId, recordType));
            // An unknown key means nothing has been saved yet for that source and type.
            if (entries == null)
            {
                return false;
            }

            return entries.Any(a => a.EventId == nativeEventId);
        }

        /// <summary>
        /// For each cache key, ids already in the list are skipped and new entries are added to the
        /// old ones. The merged list is sorted newest first by activity time and cut to
        /// maxEntriesPerSystem. Example: a list of 3000 plus 10 new events that are newer than all
        /// of them loses its 10 oldest entries.
        /// </summary>
        public void SetSaved(IEnumerable<auditLogEvent> events)
        {
            foreach (var grp in events.GroupBy(item => GetCacheKey(item.sourceId, item.recordType)))
            {
                lock (locker)
                {
                    var entries = cacheService
                        .Get<IEnumerable<CacheEntry>>(grp.Key) ?? Array.Empty<CacheEntry>();
                    entries = Array.Empty<CacheEntry>()
                        .Concat(grp.Where(item => !entries
                            .Any(entry => entry.EventId == item.originalId))
                            .Select(item => new CacheEntry
                            {
                                EventId = item.originalId,
                                EventDateTime = item.activityDateTime
                            }))
                        .Concat(entries)
                        .OrderByDescending(item => item.EventDateTime).Take(maxEntriesPerSystem).ToArray();
                    // Replaces the whole list for the key with the merged, trimmed one.
                    cacheService.SetPermanent(
                        grp.Key,
                        entries);
                }
            }
        }

        private string GetCacheKey(string sourceId, int recordType)
        {
            // Null source ids become empty, and the record type follows with no separator, so
            // source "x1" with type 15 gives "aud_x115".
            return $"aud_{sourceId ?? string.Empty}{recordType}";
        }

        /// <summary>
        /// Looks up the first setting whose name matches. Single quotes in the name are doubled so
        /// the value stays inside the quoted filter literal. A match is converted to serviceSetting
        /// through the schema; no match gives null.
        /// </summary>
        private async Task<serviceSetting> GetSettingsAsync(
            string systemId,
            auditLogType logType)
        {
            var name = string.Format(settingNameTemplate, systemId, logType);
            var escapedName = name.Replace("'", "''");
            var options = new QueryOption[]
            {
                new FilterOption($"name eq '{escapedName}'")
            };
            var result = await requestService.SearchFirstAsync(
                GraphPath.RootSettings,
                options: options);
            return result?.ToDerivedType<serviceSetting>(schema);
        }

        /// <summary>
        /// One saved event: EventId is compared with an event's originalId, and EventDateTime
        /// decides which entries survive the size cap.
        /// </summary>
        internal class CacheEntry
        {
            internal string EventId { get; set; }

            internal DateTime EventDateTime { get; set; }
        }
    }
}
