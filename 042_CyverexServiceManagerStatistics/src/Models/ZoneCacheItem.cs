/*
 * Stores statistics per day for one time zone in a thread-safe dictionary keyed by day, along with
 * the zone and its offset from UTC. Callers add items and read one day, the latest day or an
 * ordered copy. Clear prunes old days but keeps the newest.
 */
namespace Cyverex.ServiceManager.Statistics.Models {
    using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
    using MoreLinq.Extensions;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    public class ZoneCacheItem<T> where T : timeLineStatsItem {
        readonly ConcurrentDictionary<DateTime, T> dailyCache;

        internal ZoneCacheItem(timeZoneInfo zoneInfo, TimeSpan offsetSpan) {
            this.Zone = zoneInfo;
            this.OffsetSpan = offsetSpan;
            this.dailyCache = new ConcurrentDictionary<DateTime, T>();
        }

        internal timeZoneInfo Zone { get; }
        internal TimeSpan OffsetSpan { get; }

        internal void Dump() {
        }

        /// <summary>
        /// Returns the default of T when that day has no entry.
        /// </summary>
        internal T Get(DateTime dayTime) {
            this.dailyCache.TryGetValue(dayTime, out T stats);
            return stats;
        }

        /// <summary>
        /// On an empty cache LastOrDefault yields a default pair, so this returns the default of T.
        /// </summary>
        internal T GetLast() {
            var last = this.dailyCache.OrderBy(c => c.Key)
                .LastOrDefault();
            return last.Value;
        }

        internal void Set(DateTime dayTime, T stats) {
            this.dailyCache[dayTime] = stats;
        }

        /// <summary>
        /// Items are keyed by their own periodTime, so a later duplicate replaces an earlier one.
        /// </summary>
        internal void Set(System.Collections.Generic.IEnumerable<T> stats) {
            stats.ForEach(c => this.Set(c.periodTime, c));
        }

        internal void Clear(DateTime lowDayTime) {
            if(this.dailyCache.Any()) {
                var lastDateTime = this.dailyCache
                    .OrderBy(c => c.Key)
                    .LastOrDefault().Key;

                // Keys are copied to an array before removing entries, and the newest key survives
                // even when older than lowDayTime.
                this.dailyCache
                    .Keys
                    .Where(c => c < lowDayTime && c != lastDateTime)
                    .ToArray()
                    .ForEach(c => this.dailyCache.TryRemove(c, out _));
            }
        }

        internal T[] GetCopy() {
            return this.dailyCache
                    .OrderBy(c => c.Key)
                    .Select(c => c.Value)
                    .ToArray();
        }

        internal DateTime LastDay => this.dailyCache.Any() ? this.dailyCache.Keys.Max() : DateTime.MinValue;
        internal DateTime FirstDay => this.dailyCache.Any() ? this.dailyCache.Keys.Min() : DateTime.MinValue;
        /// <summary>
        /// The offset is subtracted to get UTC, so 00:00 with a +2 hour offset becomes 22:00 the
        /// previous day. MinValue is passed through because subtracting from it would throw.
        /// </summary>
        internal DateTime UtcLastDay => this.LastDay == DateTime.MinValue ? DateTime.MinValue : this.LastDay - this.OffsetSpan;
        internal DateTime UtcFirstDay => this.FirstDay == DateTime.MinValue ? DateTime.MinValue : this.FirstDay - this.OffsetSpan;
    }
}
