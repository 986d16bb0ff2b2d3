/*
 * Polls change statistics on a background loop and pushes only changed results to notification
 * subscribers. StartAsync launches TimerAsync, which waits the configured interval and then calls
 * UpdateAsync, repeating until StopAsync cancels the shared token source. UpdateAsync walks the
 * change-stats notification sources and fetches hourly or daily items for each source's period and
 * time-zone offset. It compares them with the last result cached under the same key and notifies
 * only on a first or differing, non-empty result.
 */
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using EnsureThat;
using System.Linq;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Statistics;

internal class ChangeStatsMonitor : IChangeStatesMonitor, IHostedService
{
    private readonly ILog logger;
    private readonly IApplication application;
    private readonly IOptions<StatsSettings> statsSettings;
    private readonly IChangeStatsService changeStatsService;
    private readonly INotificationService notificationService;
    private readonly INotificationSources notificationSources;
    /// <summary>
    /// Holds the last fetched items per cache key for the lifetime of this instance, so each poll
    /// compares against the previous one.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEnumerable<changeTimeLineItem>> statsCache = new ConcurrentDictionary<string, IEnumerable<changeTimeLineItem>>();
    /// <summary>
    /// Cancelled by StopAsync; TimerAsync reads it both as the loop condition and as the Delay
    /// token.
    /// </summary>
    private CancellationTokenSource cancelTimerTask = new CancellationTokenSource();

    public ChangeStatsMonitor( IApplication application, IChangeStatsService changeStatsService, INotificationService notificationService, INotificationSources notificationSources, IOptions<StatsSettings> statsSettings, ILog logger )
    {
        EnsureArg.IsNotNull( changeStatsService, nameof( changeStatsService ) );
        EnsureArg.IsNotNull( notificationService, nameof( notificationService ) );
        EnsureArg.IsNotNull( notificationSources, nameof( notificationSources ) );
        EnsureArg.IsNotNull( statsSettings, nameof( statsSettings ) );
        EnsureArg.IsNotNull( logger, nameof( logger ) );

        this.changeStatsService = changeStatsService;
        this.notificationService = notificationService;
        this.notificationSources = notificationSources;
        this.statsSettings = statsSettings;
        this.application = application;
        this.logger = logger;
    }

    public Task StartAsync( CancellationToken cancellationToken )
    {
        // Fire-and-forget, so host startup isn't blocked. The loop ends on cancellation.
        Task.Run( TimerAsync );

        return Task.CompletedTask;
    }

    public Task StopAsync( CancellationToken cancellationToken )
    {
        // Cancelling interrupts a pending Delay, so the loop ends without waiting out the
        // interval; an UpdateAsync already running is not awaited here.
        cancelTimerTask.Cancel();

        return Task.CompletedTask;
    }

    // Update stats from provider and trigger notifications for clients
    public async Task UpdateAsync()
    {
        // The cache is left untouched on a skipped run, so the next accepted run compares against
        // the last published data.
        if ( application.State != ApplicationState.Started || application.IsMaintenance )
        {
            logger.Info( $"Skipping stats update. App state: {application.State} App mode: {application.OperatingMode}" );
            return;
        }

        var sources = notificationSources.GetAll( WellknownNotificationSources.ChangeStats.ToString() );

        foreach( var source in sources )
        {
            var period = ( source as ChangeStatsNotificationSource ).Period;
            var offset = ( source as TimeZoneDependantNotificationSource )?.TimeZoneOffset;
            // The key is the period followed by the offset text when present, e.g. period 7 with
            // offset 120 gives "7120", and period 7 with no offset gives "7".
            var cacheKey = period.ToString() + ( offset.HasValue ? offset.ToString() : string.Empty );

            IEnumerable<changeTimeLineItem> items;

            // Period 0 aggregates every minute of the last hour
            if ( period == 0 )
            {
                // This branch ignores the offset, though the cache key still includes it.
                items = await changeStatsService.GetLastHourStatsAsync();
            }
            else
            {
                // Offset for the timezone
                var offsetDate = new DateTimeOffset( DateTime.UtcNow.Ticks, TimeSpan.FromMinutes( offset.GetValueOrDefault() ) );

                // Only the offset part is passed, formatted as signed hours and minutes, e.g.
                // offset 120 gives "+02:00" and no offset gives "+00:00".
                items = await changeStatsService.GetDailyStatsAsync( period, offsetDate.ToString( "zzz" ) );
            }

            if ( !statsCache.TryGetValue( cacheKey, out var oldItems ) )
            {
                // A first fetch is stored and falls through to notification if it has items.
                statsCache.TryAdd( cacheKey, items );
            }
            else
            {
                // SequenceEqual compares element by element with each item's Equals; an unchanged
                // result is nulled so no event is sent.
                if ( oldItems.SequenceEqual( items ) )
                {
                    items = null;
                }
                else
                {
                    // Replaces the entry only if it still holds oldItems.
                    statsCache.TryUpdate( cacheKey, items, oldItems );
                }
            }

            // Empty results send nothing, even when they differ from the cached ones.
            if ( items != null && items.Any() )
            {
                await notificationService.OnEventAsync( NotificationAction.Modify, source, items.Select( item => item.Properties ) );
            }
        }
    }

    private async Task TimerAsync()
    {
        try
        {
            // The wait comes first, so the first update runs one full interval after start.
            while( !cancelTimerTask.IsCancellationRequested )
            {
                // Cancellation throws out of Delay and is logged by the catch like any other
                // error. An exception from UpdateAsync is logged and the loop continues.
                await Task.Delay( statsSettings.Value.MonitorChangeStatsInterval, cancelTimerTask.Token );
                try
                {
                    await UpdateAsync();
                }
                catch( Exception ex )
                {
                    logger.Error( "Stats update failed", ex );
                }
            }
        }
        catch( Exception ex )
        {
            logger.Error( "Timer task has exited with error", ex );
        }
    }
}
