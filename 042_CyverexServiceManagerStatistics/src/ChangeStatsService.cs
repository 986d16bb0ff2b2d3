/*
 * Builds change-activity timelines: counts of change records per change type, plus a count of
 * change-history alerts, either per day or per record for the last day. The class plugs into
 * BaseTimelineStatsService by overriding Agggregate, ReadLastDayStatsAsync and
 * ReadDaiyRecordsAsync. Last-day items are single records keyed by id, and UpdateAsync builds them
 * the same way from newly created records. Daily items come from counts that the server groups.
 * Every query goes through ReadRecordsAsync or ReadAlertsAsync, which fetch all pages and log the
 * count and elapsed time.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Statistics.Models;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Statistics;

public sealed class ChangeStatsService : BaseTimelineStatsService<changeTimeLineItem>, IChangeStatsService
{
    private readonly ILog log;
    /// <summary>
    /// Keeps only alerts that have an AlertType category whose value is ChangeHistory; callers join
    /// it to a time filter with "and".
    /// </summary>
    private readonly string alertsNonSystemFilter =
        "categories/any(i:i/name eq 'AlertType' and i/value" +
        " eq 'ChangeHistory')";

    public ChangeStatsService(
        IRequestService requestService,
        ITimeZones zones,
        ILog log)
        : base(requestService, zones, log)
        => this.log = log;

    /// <summary>
    /// Adds newly created change records to the last-day statistics, counted as
    /// ReadLastDayStatsAsync counts them.
    /// </summary>
    public Task UpdateAsync(IEnumerable<GraphObject> items)
    {
        UpdateLastDayStats(items.Select(c =>
        {
            var item = new changeTimeLineItem { periodTime = c.GetCreationDateTime() };
            var changeType = c.GetChangeType();
            // A record with the default change type sets no counter but still yields an item with
            // only periodTime, so its id is still tracked.
            if (changeType != default)
            {
                item.Set(changeType.ToString(), 1);
            }

            return new LastDayItem<changeTimeLineItem>(c.GetId(), item);
        }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Merges several timeline items into one through the AgggregateStats extension.
    /// </summary>
    protected override changeTimeLineItem Agggregate(
        IEnumerable<changeTimeLineItem> items)
        => items.AgggregateStats();

    protected override async Task<IEnumerable<LastDayItem<changeTimeLineItem>>>
        ReadLastDayStatsAsync(DateTime fromTime)
    {
        // The window is half-open: it includes fromTime and excludes the current UTC time, and
        // both are written in round-trip "O" format.
        var filter = $"{PropertyNames.createdDateTime} lt"
            + $" {UtcNow():O} and {PropertyNames.createdDateTime} ge"
            + $" {fromTime:O}";
        var options = new QueryOption[] { new FilterOption(filter) };
        var attrs = new[]
        {
            PropertyNames.id,
            PropertyNames.changeType,
            PropertyNames.createdDateTime
        };
        var records = await ReadRecordsAsync(options, attrs);

        // Built exactly as in UpdateAsync so that read and pushed entries count alike; ToList is
        // needed so the alert items can be appended.
        var result = records.Select(
            c =>
            {
                var item = new changeTimeLineItem
                {
                    periodTime = c.GetCreationDateTime(),
                };
                var changeType = c.GetChangeType();
                if (changeType != default)
                {
                    item.Set(changeType.ToString(), 1);
                }

                return new LastDayItem<changeTimeLineItem>(c.GetId(), item);
            })
            .ToList();

        // Alerts use the same time window narrowed by the category filter; each matching alert
        // becomes its own item with alerts set to 1 and no change-type counter.
        filter = $"{filter} and {alertsNonSystemFilter}";
        options = new QueryOption[] { new FilterOption(filter) };
        var attrs2 = new[]
        {
            PropertyNames.id,
            PropertyNames.severity,
            PropertyNames.createdDateTime
        };

        var alerts = await ReadAlertsAsync(options, attrs2);
        result.AddRange(
            alerts.Select(
                c => new LastDayItem<changeTimeLineItem>(
                    c.GetId(),
                    new changeTimeLineItem
                    {
                        periodTime = c.GetCreationDateTime(),
                        alerts = 1
                    })));

        return result;
    }

    protected override async Task<IEnumerable<changeTimeLineItem>>
        ReadDaiyRecordsAsync(
            DateTime fromTime,
            DateTime toTime,
            timeZoneInfo zoneInfo,
            TimeSpan zoneOffset)
    {
        // Subtracting the zone offset moves the local bounds into UTC for the filter, e.g. with
        // offset +02:00 a local 00:00 bound becomes 22:00 UTC of the previous day.
        var startedOn = fromTime - zoneOffset;
        var finishedOn = toTime - zoneOffset;
        var filter = $"{PropertyNames.createdDateTime} lt {finishedOn:O}" +
            $" and {PropertyNames.createdDateTime} ge {startedOn:O}";

        var records = Enumerable.Empty<GraphObject>();
        // On the server this computes createdDate as the local date for the zone's utcOffset,
        // applies the UTC filter, then groups by change type and that date, so each returned row
        // carries changeType, createdDate and a count.
        var options = new[] {
            new ApplyOption(
                $@"compute(
                {"cyverex.graph.getDate"}({PropertyNames.property}={PropertyNames.createdDateTime},
                {PropertyNames.timeZone}='{UriHelper.EscapeValue(zoneInfo.utcOffset)}') as {PropertyNames.createdDate})
                /filter({filter})
                /groupby(({PropertyNames.changeType}, {PropertyNames.createdDate}),
                aggregate($count as {"count"}))")
        };
        // If the record query fails, the warning is logged and records stays empty, so days still
        // get alert counts; a failure in the alert query below is not caught and propagates.
        try
        {
            var attrs = new[]
            {
                PropertyNames.changeType,
                PropertyNames.createdDateTime,
                PropertyNames.createdDate
            };
            records = await ReadRecordsAsync(options, attrs);
        }
        catch (Exception ex)
        {
            log.Warn(
                $"Failed to load record stats. From: {fromTime} To:"
                + $" {toTime} Zone: {zoneInfo.displayName}",
                ex);
        }

        var alertFilter = $@"compute(
                {"cyverex.graph.getDate"}({PropertyNames.property}={PropertyNames.createdDateTime},
                {PropertyNames.timeZone}='{UriHelper.EscapeValue(zoneInfo.utcOffset)}') as {PropertyNames.createdDate})
                /filter({filter} and {alertsNonSystemFilter})
                /groupby(({PropertyNames.severity}, {PropertyNames.createdDate}),
                aggregate($count as {"count"}))";
        var options2 = new[]
        {
            new ApplyOption(alertFilter)
        };
        var attrs2 = new[]
        {
            PropertyNames.severity,
            PropertyNames.createdDateTime,
            PropertyNames.createdDate
        };
        var alerts = await ReadAlertsAsync(options2, attrs2);

        var result = new List<changeTimeLineItem>();
        // Steps one day at a time from fromTime while below toTime, e.g. day 1 00:00 to day 3
        // 00:00 gives two items, and a trailing part-day still gets a full-day item.
        var step = TimeSpan.FromDays(1);
        for (var periodStart = fromTime;
             periodStart < toTime;
             periodStart += step)
        {
            var periodEnd = periodStart + step;

            // Compares the server-computed local date with the current iteration's local period
            // bounds, which the local function captures.
            bool Matches(GraphObject record)
            {
                var createdDate = record.Get<DateTime>(PropertyNames.createdDate);
                return createdDate >= periodStart && createdDate < periodEnd;
            }

            var item = new changeTimeLineItem
            {
                periodTime = periodStart,
            };

            // Rows of the same type are summed and added to any value the counter already holds,
            // so counts of 3 and 4 for one type give 7; rows with the default type are dropped.
            records.Where(Matches)
                .Select(c => (Type: c.GetChangeType(),
                    Amount: c.Get<int>("count")))
                .Where(c => c.Type != default)
                .GroupBy(c => c.Type)
                .ToList()
                .ForEach(c =>
                {
                    var counter = c.Key.ToString();
                    var amount = item.Get(counter, 0) +
                        c.Select(c => c.Amount).Sum();
                    item.Set(counter, amount);
                });

            // Sums the grouped alert counts across all severities that fall on this day.
            item.alerts = alerts.Where(Matches)
                .Select(item => item.Get<int>("count"))
                .Sum();

            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Fetches all matching change records with parallel execution; the timer is disposed when the
    /// method exits, after its elapsed time is logged.
    /// </summary>
    private async Task<List<GraphObject>> ReadRecordsAsync(
        QueryOption[] options,
        IEnumerable<string> attrs)
    {
        using var timer = TimeWatcher.Create().Start();
        var records = await requestService.SearchAllAsync(
            GraphPath.ChangeRecords,
            attrs,
            options,
            ExecutionFlow.Parallel);

        log.Info($"Record stats. Count: {records.Count}" +
            $" Time: {timer.Elapsed}");

        return records;
    }

    /// <summary>
    /// Same as ReadRecordsAsync but against the alerts path.
    /// </summary>
    private async Task<IList<GraphObject>> ReadAlertsAsync(
        QueryOption[] options,
        IEnumerable<string> attrs)
    {
        using var timer = TimeWatcher.Create().Start();
        var alerts = await requestService.SearchAllAsync(
            GraphPath.Alerts,
            attrs,
            options,
            ExecutionFlow.Parallel);

        log.Info($"Alerts stats. Count: {alerts.Count}" +
            $" Time: {timer.Elapsed}");

        return alerts;
    }
}
