/*
 * Builds per-severity alert timelines from risk-assessment alerts for the base timeline service.
 * For the last day it reads the alerts one by one and turns each into an item with a count of 1,
 * keyed by its id. For daily records it asks the server to group alerts by severity and local
 * creation date, then folds those groups into one item per day. Items are merged through the
 * AgggregateStats extension, and UpdateAsync does no work.
 */
using System.Collections;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Statistics.Models;
using log4net;

namespace Cyverex.ServiceManager.Statistics;

public sealed class ThreatTimelineStatsService : BaseTimelineStatsService<alertTimeLineItem>
{
    private readonly ILog log;

    public ThreatTimelineStatsService(IRequestService requestService, ITimeZones zones, ILog log)
        : base(requestService, zones, log)
    {
        this.log = log;
    }

    protected override alertTimeLineItem Agggregate(IEnumerable<alertTimeLineItem> items)
    {
        return items.AgggregateStats();
    }

    protected override async Task<IEnumerable<LastDayItem<alertTimeLineItem>>> ReadLastDayStatsAsync(
        DateTime fromTime)
    {
        // The window runs from fromTime inclusive to the current UTC time exclusive, and the "O"
        // format writes round-trip ISO 8601 timestamps.
        var filter = $"createdDateTime lt {UtcNow():O}" +
                     $" and createdDateTime ge {fromTime:O}";

        QueryOption[] options = new QueryOption[] { new FilterOption(filter) };

        var alerts = await ReadAlertsAsync(options, new[] { "id", "severity", "createdDateTime" });

        // ToList materialises the projection so callers do not re-run the conversion on each
        // enumeration.
        return alerts.Select(alert => ToLastDayItem(alert)).ToList();
    }

    protected override async Task<IEnumerable<alertTimeLineItem>> ReadDaiyRecordsAsync(
        DateTime fromTime, DateTime toTime, timeZoneInfo zoneInfo, TimeSpan zoneOffset)
    {
        // We get the alerts from the UTC Time.
        var fromLocalTime = fromTime - zoneOffset;
        // With a +02:00 offset, a fromTime of 00:00 becomes 22:00 on the previous day, so the
        // query covers that local day.
        var toLocalTime = toTime - zoneOffset;

        // Query the alerts from the local time.
        var filter = $"createdDateTime lt {toLocalTime:O}" +
                     $" and createdDateTime ge {fromLocalTime:O}";

        // Groups all the alerts by severity and creation Date of the timeZone configured.
        var by = new ApplyOption(
            $@"compute(
                cyverex.graph.getDate(property=createdDateTime,
                timeZone='{zoneInfo.utcOffset.EscapeValue()}') as createdDate)
                /filter({filter})
                /groupby((severity, createdDate),
                aggregate($count as count))");

        // Each returned object is one group that holds a severity, its local createdDate and the
        // count of alerts in it.
        var items = await ReadAlertsAsync(new[] { by }, new[] { "severity", "createdDateTime", "createdDate" });

        var result = new List<alertTimeLineItem>();
        var periodSpan = TimeSpan.FromDays(1);

        // Steps one day at a time up to but not including toTime, so every day gets an item even
        // when it has no alerts. For example, Monday 00:00 to Wednesday 00:00 gives two items.
        for (var periodStart = fromTime; periodStart < toTime; periodStart += periodSpan)
        {
            var periodEnd = periodStart + periodSpan;
            var item = new alertTimeLineItem { periodTime = periodStart };

            // The full group list is scanned again for each day.
            foreach (var status in items.Where(graphObject => InsidePeriod(graphObject)))
            {
                var key = status.Get("severity", severity.none);

                // A group with a missing severity or a severity of none is skipped.
                if (key == severity.none)
                    continue;

                // Adds to any count already stored under that severity name, starting from 0. Two
                // groups for high with counts 3 and 2 in the same day leave 5.
                var value = item.Get(key.ToString(), 0);
                var count = status.Get("count", 0);

                item.Set(key.ToString(), value + count);
            }

            result.Add(item);

            bool InsidePeriod(GraphObject item)
            {
                // A missing createdDate becomes DateTime.MinValue, which falls outside any period
                // starting later.
                var date = item.Get("createdDate", default(DateTime));

                return date >= periodStart && date < periodEnd;
            }
        }

        return result;
    }

    public Task UpdateAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Common search over risk-assessment alerts, used by both read paths; it logs the result count
    /// and elapsed time.
    /// </summary>
    private async Task<IList<GraphObject>> ReadAlertsAsync(QueryOption[] options,
        IEnumerable<string> attrs)
    {
        using var timer = TimeWatcher.Create().Start();

        var result = await requestService.SearchAllAsync(GraphPath.RiskAssessmentAlerts,
            attrs,
            options,
            ExecutionFlow.ParallelAggregated);

        log.Info($"Threat stats. Count: {result.Count} Time: {timer.Elapsed}");

        return result;
    }

    private static LastDayItem<alertTimeLineItem> ToLastDayItem(GraphObject alert)
    {
        // Each alert becomes an item at its creation time with a count of 1 under its severity. An
        // alert with no severity still yields an item, but that item is empty.
        var item = new alertTimeLineItem { periodTime = alert.GetCreationDateTime() };
        var key = alert.Get("severity", severity.none);

        if (key != severity.none)
            item.Set(key.ToString(), 1);

        return new LastDayItem<alertTimeLineItem>(alert.GetId(), item);
    }
}
