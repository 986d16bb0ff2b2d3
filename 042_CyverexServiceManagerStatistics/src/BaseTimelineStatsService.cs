using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Statistics.Models;
using EnsureThat;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Statistics;

/// <summary>
/// Base for timeline statistics: a rolling cache of the last day's records feeds the hourly and
/// last-day views, and per-offset daily caches feed longer ranges. Subclasses supply reading and
/// aggregation.
/// </summary>
public abstract class BaseTimelineStatsService<T> : ITimelineStatsService<T>, IInitializationTask where T : timeLineStatsItem, new()
{
    protected readonly IRequestService requestService;

    private const int maxDays = 180;

    private readonly ILog log;
    private readonly ITimeZones zones;
    private readonly TimeSpan debugOffset = TimeSpan.Zero;
    private readonly TimeSpan refreshPause = TimeSpan.FromSeconds( 30 );
    /// <summary>
    /// Keyed by record id, so a record read twice is stored once. Entries older than one day are
    /// pruned on refresh.
    /// </summary>
    private ConcurrentDictionary<string, T> lastDayCache = new ConcurrentDictionary<string, T>();
    /// <summary>
    /// Keyed by the zone's utcOffset, so zones that share an offset share one cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, ZoneCacheItem<T>> dailyCache = new ConcurrentDictionary<string, ZoneCacheItem<T>>();
    private DateTime lastRefreshTime;
    private DateTime lastCreationTime;
    private readonly SemaphoreSlim backoffLocker = new SemaphoreSlim( 1, 1 );

    /// <summary>
    /// Replaceable clock, so the time windows can be driven from a fixed instant.
    /// </summary>
    public Func<DateTime> GetUtcNow = () => DateTime.UtcNow;

    public BaseTimelineStatsService( IRequestService requestService, ITimeZones zones, ILog log )
    {
        this.log = log;
        this.requestService = requestService;
        this.zones = zones;
    }

    public async Task InitializeAsync()
    {
        // A null zone allocates the default zone's cache up front, before any request arrives.
        await AllocateZoneCacheItemAsync( null );
    }

    public async Task<IEnumerable<T>> GetDailyStatsAsync( int days, string timeZone )
    {
        // Negative values pass this check, but then the daily loop yields no days because fromDay
        // lands after zoneNow.
        EnsureArg.IsNot( days, 0 );
        EnsureArg.IsLte( days, maxDays );

        var dayItems = new SortedDictionary<DateTime, T>();

        // Accuracy of last day time view
        if ( days == 1 )
        {
            var now = UtcNow();
            // Rounded to the hour, giving up to 24 hourly buckets. At 14:37, for example, the
            // buckets run from 15:00 yesterday to 14:00 today.
            var fromTime = ( now - TimeSpan.FromHours( 23 ) ).HoursRound();

            var items = await GetLastDayStatsAsync();
            var span = TimeSpan.FromHours( 1 );
            var time = fromTime;

            while( time < now )
            {
                var itemsInTimeSpan = items.Where( item => item.IsInTimeFrame( time, span ) );
                dayItems[time] = Agggregate( time, itemsInTimeSpan );
                time += span;
            }
        }
        else
        {
            // Caclulating more than single day, show daily stats instead
            var zoneNow = ZoneNow( timeZone );

            // Calculate times for statistics for each day from current date back x days
            // We do it back for the loop to work from topmost day and then work with the new 
            // zone cache the rest of the days
            var fromDay = zoneNow.Date - TimeSpan.FromDays( days - 1 );
            var daySpan = TimeSpan.FromDays( 1 );

            // The loop stops at zoneNow rather than at midnight, so today's partial day is the
            // last entry.
            for( var day = fromDay; day < zoneNow; day += daySpan )
            {
                var item = await GetDayStatsAsync( day, timeZone );
                dayItems[day] = item;
            }
        }

        return dayItems.Values;
    }

    public async Task<IEnumerable<T>> GetLastHourStatsAsync()
    {
        var now = UtcNow();
        // Rounded to the minute. Because the loop below includes now, 60 or 61 minute buckets are
        // produced.
        var fromTime = ( now - TimeSpan.FromMinutes( 59 ) ).MinutesRound();

        var items = await GetLastDayStatsAsync();
        var dayItems = new SortedDictionary<DateTime, T>();
        var span = TimeSpan.FromMinutes( 1 );
        var time = fromTime;

        while( time <= now )
        {
            // Statistics item time span is actually is its start time until the next item starts
            // Appears it doesn't snap up the last second or millisecond in seconds before the next minute
            var itemsInTimeSpan = items.Where( item => item.IsInTimeFrame( time, span ) );
            dayItems[time] = Agggregate( time, itemsInTimeSpan );
            time += span;
        }

        return dayItems.Values;
    }

    protected DateTime UtcNow()
    {
        return GetUtcNow() - debugOffset;
    }

    protected abstract T Agggregate( IEnumerable<T> items );

    private T Agggregate( DateTime time, IEnumerable<T> items )
    {
        var item = Agggregate( items );

        // The subclass aggregate gets no time value, so the bucket start is stamped here.
        item.periodTime = time;

        return item;
    }

    private DateTime ZoneNow( string timeZone )
    {
        var offset = zones.GetOffsetSpan( timeZone );

        // Uses the raw clock, so debugOffset does not apply to zone dates.
        return GetUtcNow() + offset;
    }

    private async Task<T> GetDayStatsAsync( DateTime dayTime, string timeZone )
    {
        // Try to get value from cache
        var zoneCache = await GetZoneCacheAsync( timeZone );
        var item = zoneCache.Get( dayTime );

        if ( item != null )
        {
            return item;
        }

        var today = ZoneNow( timeZone ).Date;

        // Today is incomplete and so is never stored in the zone cache. It is built from last-day
        // records shifted into zone time.
        if ( dayTime.Date == today )
        {
            var items = await GetLastDayStatsAsync();

            // Select items from today only (counting from zone beginning, i.e. 0:00 EST)
            items = items.Where( item => item.periodTime + zoneCache.OffsetSpan >= dayTime.Date );

            return Agggregate( today, items );
        }

        // Only days after the last cached day are read, and everything up to today is appended in
        // one call.
        var fromTime = zoneCache.LastDay + TimeSpan.FromDays( 1 );

        zoneCache.Set( await ReadDaiyRecordsAsync( fromTime, today, zoneCache.Zone, zoneCache.OffsetSpan ) );

        item = zoneCache.Get( dayTime );

        // Failed to load daily statistics
        if ( item == null )
        {
            log.Warn( $"Unable to load stats for {dayTime}" );

            // An empty item keeps the day present in the result instead of leaving a gap.
            return new T { periodTime = dayTime };
        }

        return item;
    }

    protected abstract Task<IEnumerable<LastDayItem<T>>> ReadLastDayStatsAsync( DateTime fromTime );

    private async Task<IEnumerable<T>> GetLastDayStatsAsync()
    {
        var now = UtcNow();

        // Use cache until the refresh pause has passed
        if ( now - lastRefreshTime < refreshPause )
        {
            return lastDayCache.Values;
        }

        var fromTime = now - TimeSpan.FromDays( 1 );

        // Optimization
        // Discard all items that we are not going to re-read from service
        var oldKeyItems = lastDayCache.Where( item => item.Value.periodTime < fromTime );
        var oldKeys = oldKeyItems.Select( item => item.Key ).ToList();

        foreach( var key in oldKeys )
        {
            lastDayCache.TryRemove( key, out _ );
        }

        // Optimization
        // Last read item's time is almost certainly also the last item's record creation time
        // By definition (not a fact) a value N is equal or greater than the previous record creation time 
        // plus N seconds, but not less (where N is a few seconds).
        // So using the last known creation datetime value we can read only from that date
        if ( lastCreationTime > fromTime )
        {
            fromTime = lastCreationTime;
        }

        var locked = false;

        try
        {
            // If the lock isn't taken within 3 seconds, the read is skipped and the existing cache
            // is returned. Because lastRefreshTime stays old, the next call tries again.
            locked = await backoffLocker.WaitAsync( 3000 );

            if ( locked )
            {
                var randomItems = await ReadLastDayStatsAsync( fromTime );
                UpdateLastDayStats( randomItems );
            }
        }
        finally
        {
            if ( locked )
            {
                backoffLocker.Release();
            }
        }

        if ( lastDayCache.Values.Any() )
        {
            lastCreationTime = lastDayCache.Values.Max( item => item.periodTime );
        }

        return lastDayCache.Values;
    }

    protected abstract Task<IEnumerable<T>> ReadDaiyRecordsAsync( DateTime fromTime, DateTime toTime, timeZoneInfo zoneInfo, TimeSpan zoneOffset );

    protected void UpdateLastDayStats( IEnumerable<LastDayItem<T>> records )
    {
        foreach( var record in records )
        {
            // Add or update item only if key wasn't in the dict
            // The reason is that key is composed from date and time based
            // on milliseconds resolution. The service returns them in 
            // microseconds, i.e. items that have the same milliseconds component
            // are returned several times.
            // For ex:
            // system date time 2018-06-13T17:04:06.7226456+03:00
            // responses
            // 9:03:31 6/13/2018.7234218
            // 9:03:31 6/13/2018.7234781
            // 9:03:31 6/13/2018.7235343
            if ( !lastDayCache.ContainsKey( record.Id ) )
            {
                lastDayCache[record.Id] = record.Stats;
            }
        }

        // This is set only after a successful read. If the read throws, the next call retries
        // immediately.
        lastRefreshTime = UtcNow();
    }

    private async Task<ZoneCacheItem<T>> GetZoneCacheAsync( string timeZone )
    {
        // The lookup is by offset, not by zone name, to match how dailyCache is keyed.
        var zoneUtcOffset = zones.Get( timeZone ).utcOffset;

        // Try to get cache
        if ( dailyCache.TryGetValue( zoneUtcOffset, out var zoneCache ) )
        {
            return zoneCache;
        }

        // Allocate default cache or cache for a different zone
        return await AllocateZoneCacheItemAsync( timeZone );
    }

    private async Task<ZoneCacheItem<T>> AllocateZoneCacheItemAsync( string timeZone )
    {
        var zoneInfo = zones.Get( timeZone );
        var cacheItem = new ZoneCacheItem<T>( zoneInfo, zones.GetOffsetSpan( timeZone ) );

        // Load initial values for the last days
        try
        {
            var zoneNow = ZoneNow( timeZone );
            // The range matches maxDays, so any allowed request can be served from this cache.
            var fromTime = zoneNow.Date - TimeSpan.FromDays( maxDays );
            var toTime = zoneNow.Date;

            cacheItem.Set( await ReadDaiyRecordsAsync( fromTime, toTime, cacheItem.Zone, cacheItem.OffsetSpan ) );

            // The item is stored only if loading succeeds. On failure, an empty uncached item is
            // returned, and the next request allocates again.
            dailyCache[zoneInfo.utcOffset] = cacheItem;
        }
        catch( Exception ex )
        {
            log.Warn( ex.Message ?? string.Empty );
        }

        return cacheItem;
    }
}
