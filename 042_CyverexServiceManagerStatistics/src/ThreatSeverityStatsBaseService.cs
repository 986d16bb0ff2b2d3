/*
 * Keeps a rolling timeline of threat counts per severity at three granularities and stores it as
 * one counter object through the request service: per minute for the last hour, per hour for the
 * last day, and per day for up to 180 days with one series for each distinct UTC offset.
 * PostInitializeAsync loads or creates the stored counter, seeds the in-memory caches from it and
 * only then starts a one-minute timer. Each tick takes the current reading, which comes from the
 * subclass's ReadCurrentStatDataAsync only when no cached reading exists. It writes that reading
 * into every cache, prunes old entries and sends the series that changed. UpdateAsync drops the
 * cached reading so the next tick reads again, and the Get methods return gap-filled series that
 * carry the last known value forward.
 */
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Statistics.Models;
using log4net;
using System.Collections.Concurrent;
using Timer = System.Threading.Timer;

namespace Cyverex.ServiceManager.Statistics;

public abstract class ThreatSeverityStatsBaseService : IThreatStatsService, IInitializationTask
{
    /// <summary>
    /// History length in days, used both for pruning the daily series and for how far back they are
    /// rebuilt on load.
    /// </summary>
    private const int maxDays = 180;
    private readonly ILog logger;
    private readonly ITimeZones zones;
    private readonly IRequestService requestService;
    private readonly ILockedTaskRunner lockedTaskRunner;
    private readonly Timer timer;
    private readonly TimeSpan timerInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Keyed by the zone's utcOffset string and filled only in the constructor, so a requested zone
    /// whose offset is not here yields only empty points.
    /// </summary>
    private readonly ConcurrentDictionary<string, ZoneCacheItem<alertTimeLineItem>> dailyCache = new();
    private readonly List<alertTimeLineItem> minutelyItems = new();
    private readonly List<alertTimeLineItem> hourlyItems = new();
    /// <summary>
    /// Reading reused by every tick until UpdateAsync clears it; readLock guards it together with
    /// updateVersion.
    /// </summary>
    private alertTimeLineItem? lastReadStats;
    private readonly object readLock = new();
    /// <summary>
    /// Bumped by UpdateAsync so that a read started before the invalidation is not stored as the
    /// cached reading.
    /// </summary>
    private int updateVersion;
    private alertTimeLineItem? lastSavedStats;
    /// <summary>
    /// Shifts "now" backwards; while it is non-zero, the cache setters also accept periods older
    /// than the newest stored one.
    /// </summary>
    private TimeSpan debugOffset = TimeSpan.Zero;
    /// <summary>
    /// Together with lastSavedStats, this lets a tick skip an unchanged reading until the 14-minute
    /// IsOutdated check passes.
    /// </summary>
    private DateTime lastSaveDateTime = DateTime.MinValue;

    protected abstract string ThreatsCounterId { get; }

    public abstract string ThreatsCounterName { get; }

    protected abstract Task<IEnumerable<GraphObject>> ReadCurrentStatDataAsync();

    public ThreatSeverityStatsBaseService(
        IRequestService requestService,
        ITimeZones zones,
        ILog log,
        ILockedTaskRunnerFactory lockedTaskRunnerFactory)
    {
        logger = log;
        this.requestService = requestService;
        this.zones = zones;
        // ThreatsCounterId is read here before the derived constructor body runs, so it must not
        // depend on state that body sets.
        lockedTaskRunner = lockedTaskRunnerFactory.Create($"{nameof(ThreatSeverityStatsBaseService)}{ThreatsCounterId}");

        // DistinctBy keeps the first zone per offset, so zones sharing an offset share one daily
        // series.
        foreach (var tz in zones.GetInstalled().DistinctBy(c => c.utcOffset).OrderBy(c => c.utcOffset))
        {
            ZoneCacheItem<alertTimeLineItem> ci = new(tz, zones.GetOffsetSpan(tz.utcOffset));
            _ = dailyCache.TryAdd(tz.utcOffset, ci);
        }

        // Created without a due time, the timer does not fire until StartAsync changes it.
        timer = new Timer(TimerCallback);
    }

    public Task StartAsync()
    {
        _ = timer.Change(TimeSpan.Zero, timerInterval);

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _ = timer.Change(Timeout.Infinite, Timeout.Infinite);

        return Task.CompletedTask;
    }

    public Task<IEnumerable<alertTimeLineItem>> GetDailyStatsAsync(int days, string timeZone)
    {
        // A one-day request returns the 24 hourly UTC points and ignores timeZone.
        if (days == 1)
        {
            lock (hourlyItems)
            {
                return Task.FromResult(GetHourlyCachedStats(hourlyItems));
            }
        }
        else
        {
            DateTime zoneNow = ZoneNow(timeZone);
            // With days = 7, fromTime is six days before today's zone midnight, giving seven daily
            // points that end today; days = 0 gives an empty result.
            DateTime fromTime = zoneNow.Date - TimeSpan.FromDays(days - 1);
            var offset = this.zones.Get(timeZone).utcOffset;
            _ = dailyCache.TryGetValue(offset, out var z);
            var items = z?.GetCopy() ?? Array.Empty<alertTimeLineItem>();

            return Task.FromResult(GetCachedStats(items, fromTime, zoneNow, TimeSpan.FromDays(1)));
        }
    }

    public Task<IEnumerable<alertTimeLineItem>> GetLastHourStatsAsync()
    {
        lock (minutelyItems)
        {
            return Task.FromResult(GetMinutelyCachedStats(minutelyItems));
        }
    }

    public Task UpdateAsync()
    {
        lock (this.readLock)
        {
            this.lastReadStats = null;
            this.updateVersion++;
        }
        return Task.CompletedTask;
    }

    private IEnumerable<alertTimeLineItem> GetMinutelyCachedStats(IEnumerable<alertTimeLineItem> source)
    {
        var utcNow = this.UtcNow();
        var fromTime = (utcNow - TimeSpan.FromMinutes(59)).MinutesRound();
        return GetCachedStats(source, fromTime, utcNow, TimeSpan.FromMinutes(1));
    }

    private IEnumerable<alertTimeLineItem> GetHourlyCachedStats(IEnumerable<alertTimeLineItem> source)
    {
        var utcNow = this.UtcNow();
        var fromTime = (utcNow - TimeSpan.FromHours(23)).HoursRound();
        return GetCachedStats(source, fromTime, utcNow, TimeSpan.FromHours(1));
    }

    private IEnumerable<alertTimeLineItem> GetDailyCachedStats(IEnumerable<alertTimeLineItem> source, string zoneOffset)
    {
        var zoneNow = this.ZoneNow(zoneOffset);
        var fromTime = zoneNow.Date - TimeSpan.FromDays(maxDays);
        return GetCachedStats(source, fromTime, zoneNow, TimeSpan.FromDays(1));
    }

    /// <summary>
    /// Builds one point per step from fromTime through toTime. Each point copies the latest item at
    /// or before the step time, or is an empty item when there is none. Example: items at 10:00 and
    /// 10:03 over 10:00–10:04 give the values 10:00, 10:00, 10:00, 10:03, 10:03. Clones keep the
    /// caller's items from being restamped.
    /// </summary>
    private IEnumerable<alertTimeLineItem> GetCachedStats(IEnumerable<alertTimeLineItem> items, DateTime fromTime, DateTime toTime, TimeSpan span)
    {
        List<alertTimeLineItem> cache = new();
        var source = items.OrderBy(c => c.periodTime).ToArray();

        for (var time = fromTime; time <= toTime; time += span)
        {
            var upper = source.LastOrDefault(c => c.periodTime <= time);

            if (upper == null)
            {
                upper = new alertTimeLineItem();
            }
            else
            {
                upper = upper.Clone<alertTimeLineItem>();
            }

            upper.periodTime = time;
            cache.Add(upper);
        }

        return cache;
    }

    private DateTime UtcNow() => DateTime.UtcNow - debugOffset;

    private DateTime ZoneNow(string timeZone)
    {
        TimeSpan utcOffset = this.zones.GetOffsetSpan(timeZone);
        return UtcNow() + utcOffset;
    }

    private void TimerCallback(object? state)
    {
        // Overlapping ticks are dropped rather than queued; AsyncHelper.Run blocks the timer
        // thread until the locked run ends.
        if (lockedTaskRunner.IsRunning)
        {
            logger.Warn("Threat stats callback is already running");
            return;
        }

        AsyncHelper.Run(() => lockedTaskRunner.RunAsync(TimerCallbackAsync));
    }

    private async Task TimerCallbackAsync()
    {
        try
        {
            var now = UtcNow();
            alertTimeLineItem? lastStats = await GetCurrentStatDataAsync(now);

            if (lastStats == null)
            {
                return;
            }
            else if (lastStats.EqualsTo(lastSavedStats) &&
                lastSaveDateTime.IsOutdated(TimeSpan.FromMinutes(14)) == false)
            {
                return;
            }

            var updMinutes = SetMinutesCacheItem(lastStats, now);
            var updHours = SetHoursCacheItem(lastStats, now);
            var updDaily = SetDailyCacheItem(lastStats, now);
            ClearOlderZoneCacheItems(now - TimeSpan.FromDays(maxDays));

            // Only the series flagged as changed are sent; a tick where nothing changed makes no
            // request.
            if (updMinutes || updHours || updDaily)
            {
                await UpdateCounterAsync(updMinutes, updHours, updDaily);
            }

            // Recorded even when nothing was sent, so the 14-minute window restarts after each
            // processed reading.
            lastSavedStats = lastStats;
            lastSaveDateTime = now;
        }
        catch (Exception ex)
        {
            logger.Warn("Threat stats timer failed", ex);
        }
    }

    private bool SetMinutesCacheItem(alertTimeLineItem lastStats, DateTime now)
    {
        lock (minutelyItems)
        {
            var updated = SetCacheItem(minutelyItems, lastStats, now.MinutesRound(), TimeSpan.FromMinutes(1));
            // Pruning always keeps the newest entry, so the carry-forward in GetCachedStats still
            // has a value after a quiet hour.
            ClearOlderCacheItems(minutelyItems, now - TimeSpan.FromHours(1));
            return updated;
        }
    }

    private bool SetHoursCacheItem(alertTimeLineItem lastStats, DateTime now)
    {
        lock (hourlyItems)
        {
            var updated = SetCacheItem(hourlyItems, lastStats, now.HoursRound(), TimeSpan.FromHours(1));
            ClearOlderCacheItems(hourlyItems, now - TimeSpan.FromDays(1));
            return updated;
        }
    }

    private bool SetCacheItem(List<alertTimeLineItem> items, alertTimeLineItem item, DateTime periodTime, TimeSpan span)
    {

        if (item == null)
        {
            return false;
        }

        var lastItem = items.OrderBy(c => c.periodTime).LastOrDefault();

        // When the list is empty, lastItem is null and the lifted comparison is false, so the
        // first item is always accepted. Otherwise a period older than the newest one is rejected.
        if (periodTime < lastItem?.periodTime && this.debugOffset == TimeSpan.Zero)
        {
            return false;
        }

        item = item.WithPeriodTime(periodTime);
        // Looks for an existing entry whose time frame of length span covers periodTime; that
        // entry is overwritten instead of a second one being added.
        var idx = items.FindIndex(c => c.IsInTimeFrame(periodTime, span));

        if (idx == -1)
        {
            items.Add(item);
            // A new bucket reports a change only when its value differs from the previous newest
            // entry, because compaction would drop a repeated value anyway.
            return item.EqualsTo(lastItem) == false;
        }
        else if (items[idx].EqualsTo(item) == false)
        {
            items[idx] = item;
            // Replacing an earlier entry always reports a change; replacing the final one reports
            // it only when the value differs from the previous newest entry.
            return idx != items.Count - 1 ||
                item.EqualsTo(lastItem) == false;
        }

        return false;
    }

    private bool SetDailyCacheItem(alertTimeLineItem current, DateTime now)
    {
        if (current == null)
        {
            return false;
        }

        var updated = false;

        foreach (var cs in dailyCache.Values)
        {
            // Each zone buckets by its own local date; at 23:30 UTC, a +02:00 zone already files
            // the reading under the next day.
            var periodTime = (now + cs.OffsetSpan).Date;
            var last = cs.GetLast();

            if (periodTime < last?.periodTime && this.debugOffset == TimeSpan.Zero)
            {
                continue;
            }

            var item = cs.Get(periodTime);

            if (current.EqualsTo(item))
            {
                continue;
            }

            var upd = current.WithPeriodTime(periodTime);
            cs.Set(periodTime, upd);

            // Writing the same value into a new day does not count as an update, just as in
            // SetCacheItem.
            if (!upd.EqualsTo(last))
            {
                updated = true;
            }
        }

        return updated;
    }

    private static void ClearOlderCacheItems(List<alertTimeLineItem> items, DateTime lowRangeTime)
    {
        var last = items.OrderBy(c => c.periodTime).LastOrDefault();
        // ReferenceEquals spares the newest entry, even when it is older than lowRangeTime.
        items.RemoveAll(c => c.periodTime < lowRangeTime && !ReferenceEquals(c, last));
    }

    private void ClearOlderZoneCacheItems(DateTime lowRangeTime)
    {
        foreach (var cs in dailyCache.Values)
        {
            // The UTC cutoff is turned into each zone's local date before clearing, matching how
            // its buckets were keyed.
            var low = (lowRangeTime + cs.OffsetSpan).Date;
            cs.Clear(low);
        }
    }

    private async Task<alertTimeLineItem?> GetCurrentStatDataAsync(DateTime time)
    {
        int version;
        alertTimeLineItem? cached;
        lock (this.readLock)
        {
            version = this.updateVersion;
            cached = this.lastReadStats;
        }
        // The data source is queried only when there is no cached reading, that is at first use or
        // after UpdateAsync.
        var res = cached ?? await this.ReadCurrentSeverityStatDataAsync(time);
        lock (this.readLock)
        {
            // If UpdateAsync ran during the read, the result is returned for this tick but not
            // cached, so the next tick reads again.
            if (version == this.updateVersion)
            {
                this.lastReadStats = res;
            }
        }

        return res;
    }
    private async Task<alertTimeLineItem> ReadCurrentSeverityStatDataAsync(DateTime time)
    {
        var items = await this.ReadCurrentStatDataAsync();

        alertTimeLineItem current = new()
        {
            periodTime = time
        };

        foreach (var item in items)
        {
            // Entries without a severity are skipped, a missing count becomes 0, and the
            // severity's name is used as the key.
            var severity = item.Get<severity>("severity", default);

            if (severity == default)
            {
                continue;
            }

            var count = item.Get("count", 0);
            current.Set(severity.ToString(), count, false);
        }

        return current;
    }

    private Task UpdateCounterAsync(bool minutesUpdated, bool hoursUpdated, bool daysUpdated)
    {
        // Sorts by time and drops each item equal to the one before it; readers restore the gaps
        // through the carry-forward in GetCachedStats.
        static alertTimeLineItem[] CompactCollection(IEnumerable<alertTimeLineItem> collection)
        {
            List<alertTimeLineItem> res = new();

            foreach (var add in collection.OrderBy(c => c.periodTime))
            {
                if (!add.EqualsTo(res.LastOrDefault()))
                {
                    res.Add(add);
                }
            }

            return res.ToArray();
        }

        // Series that did not change stay unset in the object that is sent.
        timeLineCounter c = new();

        if (minutesUpdated)
        {
            lock (this.minutelyItems)
            {
                c.minutelyStats = CompactCollection(this.minutelyItems);
            }
        }

        if (hoursUpdated)
        {
            lock (this.hourlyItems)
            {
                c.hourlyStats = CompactCollection(this.hourlyItems);
            }
        }

        if (daysUpdated)
        {
            List<timeZoneStats> zStats = new();

            // When any daily series changed, the series of every zone is sent.
            foreach (var pair in dailyCache)
            {
                var tz = new timeZoneStats
                {
                    zoneOffset = pair.Key,
                    items = CompactCollection(pair.Value.GetCopy())
                };

                zStats.Add(tz);
            }

            c.dailyStats = zStats.ToArray();
        }

        return this.requestService.UpdateNoResponseAsync(
            GraphPath.Build(GraphPath.Counters, ThreatsCounterId),
            c,
            flow: ExecutionFlow.Write);
    }

    public async Task PostInitializeAsync()
    {
        // With errors suppressed, a missing or unreadable counter comes back as null and a new
        // empty one is created.
        var sc = await this.requestService.TryGetAsync<timeLineCounter>(
            path: GraphPath.Build(GraphPath.Counters, ThreatsCounterId),
            suppressAnyError: true);

        if (sc == null)
        {
            sc = new timeLineCounter
            {
                id = this.ThreatsCounterId,
                name = this.ThreatsCounterName,
                minutelyStats = Array.Empty<alertTimeLineItem>(),
                hourlyStats = Array.Empty<alertTimeLineItem>(),
                dailyStats = Array.Empty<timeZoneStats>()
            };

            sc = await this.requestService.CreateAsync<timeLineCounter>(
                path: GraphPath.Counters,
                values: sc,
                flow: ExecutionFlow.Write);
        }
        else
        {
            var minutelys = ToAlertTimeLineItems(sc.minutelyStats);

            if (minutelys != null && minutelys.Any())
            {
                this.minutelyItems.Clear();
                // Stored compacted series are expanded again into one point per minute ending now,
                // so stale values become carried-forward points.
                this.minutelyItems.AddRange(this.GetMinutelyCachedStats(minutelys));
            }

            var hourlys = ToAlertTimeLineItems(sc.hourlyStats);

            if (hourlys != null && hourlys.Any())
            {
                this.hourlyItems.Clear();
                this.hourlyItems.AddRange(this.GetHourlyCachedStats(hourlys));
            }

            var daily = sc.dailyStats;

            if (daily != null && daily.Any())
            {
                foreach (var item in daily)
                {
                    // Stored zones with an empty offset or an offset no longer installed are
                    // ignored.
                    if (item.zoneOffset.IsEmpty() ||
                        this.dailyCache.TryGetValue(item.zoneOffset, out var z) == false)
                    {
                        continue;
                    }

                    var dailys = ToAlertTimeLineItems(item.items);

                    if (dailys != null)
                    {
                        // Daily series are rebuilt across the full maxDays range in the zone's
                        // local time.
                        z.Set(this.GetDailyCachedStats(dailys, item.zoneOffset));
                    }
                }
            }
        }

        // The timer starts only after the caches are seeded, so the first tick compares against
        // the loaded history.
        await this.StartAsync();
    }

    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null array stays null so callers can skip seeding; otherwise each entry is converted to
    /// the derived item type.
    /// </summary>
    internal static IEnumerable<alertTimeLineItem>? ToAlertTimeLineItems(timeLineStatsItem[]? items)
    {
        if (items == null)
        {
            return null;
        }

        return items.Select(c => c.ToDerivedType<alertTimeLineItem>()).ToArray();
    }
}
