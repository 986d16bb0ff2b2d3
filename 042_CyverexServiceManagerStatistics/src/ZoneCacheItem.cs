/*
 * Holds per-day change statistics for one time zone in a concurrent dictionary keyed by day. It
 * reports the earliest and latest cached days, both as stored and shifted to UTC by the zone's
 * offset. Callers fill it with Set and read single days with Get, while the range properties scan
 * every key on each access.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using System.Collections.Concurrent;
using System.Linq;
using Cyverex.ServiceManager.Statistics.Contracts;

namespace Cyverex.ServiceManager.Statistics
{
    internal class ZoneCacheItem
    {
        private readonly ConcurrentDictionary<DateTime, ChangeStats> dailyCache;

        internal ZoneCacheItem(timeZoneInfo zoneInfo, TimeSpan offsetSpan)
        {
            this.Zone = zoneInfo;
            this.OffsetSpan = offsetSpan;
            this.dailyCache = new ConcurrentDictionary<DateTime, ChangeStats>();
        }

        internal timeZoneInfo Zone { get; }

        internal TimeSpan OffsetSpan { get; }

        internal void Dump()
        {
            TimeSpan dayspan = TimeSpan.FromDays(1.0);
            // Steps one day at a time from the earliest key up to, but not including, the latest;
            // an empty cache gives MinValue for both, so nothing runs.
            for (DateTime time = this.FirstDay; time < this.LastDay; time += dayspan)
            {
                ChangeStats stats = this.Get(time);
                if (stats is not null)
                {
                    if (stats.Created <= 0
                        && stats.Modified <= 0
                        && stats.Deleted <= 0
                        && stats.Undeleted <= 0)
                    {
                    }
                }
            }
        }

        internal ChangeStats Get(DateTime dayTime)
        {
            // Yields the default value when the day has no entry.
            this.dailyCache.TryGetValue(dayTime, out ChangeStats item);
            return item;
        }

        internal void Set(DateTime dayTime, ChangeStats stats)
        {
            // Store the update
            this.dailyCache[dayTime] = stats;
        }

        internal DateTime LastDay
        {
            get
            {
                if (!this.dailyCache.Any())
                    return DateTime.MinValue;
                return this.dailyCache.Keys.Max();
            }
        }

        internal DateTime FirstDay
        {
            get
            {
                if (!this.dailyCache.Any())
                    return DateTime.MinValue;
                return this.dailyCache.Keys.Min();
            }
        }

        /// <summary>
        /// MinValue is passed through as the empty marker rather than shifted. With a +02:00
        /// offset, a local day of 00:00 becomes 22:00 UTC on the previous day.
        /// </summary>
        internal DateTime UtcLastDay => this.LastDay == DateTime.MinValue ? DateTime.MinValue : this.LastDay - this.OffsetSpan;

        internal DateTime UtcFirstDay => this.FirstDay == DateTime.MinValue ? DateTime.MinValue : this.FirstDay - this.OffsetSpan;
    }
}
