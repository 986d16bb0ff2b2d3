/*
 * Reads current alert statistics for the severity-based stats service, limited to alerts in the
 * new status and grouped by severity. The constructor passes all its dependencies to the base
 * class and keeps the request service and logger for its own read. The subclass supplies the
 * counter identifier and name, and a read that queries risk-assessment alerts with one
 * filter-and-group option, times the query and logs the outcome.
 */
#region Using

using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using static Cyverex.ServiceManager.Provider.Contracts.RequestServiceExtension;

#endregion

namespace Cyverex.ServiceManager.Statistics;

public sealed class ThreatAlertStatsService : ThreatSeverityStatsBaseService
{
    private readonly IRequestService requestService;
    private readonly ILog logger;

    public ThreatAlertStatsService
    (
        IRequestService requestService,
        ITimeZones zones,
        ILog log,
        ILockedTaskRunnerFactory lockedTaskRunnerFactory
    ) : base(requestService, zones, log, lockedTaskRunnerFactory)
    {
        this.requestService = requestService;
        logger              = log;
    }

    protected override string ThreatsCounterId => "84FD812F-D8A8-4A60-85C7-8B8ACCF5F776";

    public override string ThreatsCounterName => "ThreatAlertsCounter";

    protected override async Task<IEnumerable<GraphObject>> ReadCurrentStatDataAsync()
    {
        // Builds the filter from member names, so a rename of alert.status changes the filter text
        // with it; for example, it starts with status eq.
        var filter           = $"{nameof(alert.status)} eq '{alertStatus.@new}'";
        // Groups the filtered alerts by severity with a count aggregation.
        var filterApplyGroup = new ApplyOption(filter, new[] { nameof(alert.severity) }, "count");

        // The using declaration keeps the timer alive until the method returns, so the log line
        // below sees the full query time.
        using var timer = TimeWatcher.Create().Start();

        var statsCurrentValue =
            await requestService.SearchAllAsync
                                (
                                    GraphPath.RiskAssessmentAlerts,
                                    new[] { nameof(alert.severity) },
                                    new[] { filterApplyGroup },
                                    ExecutionFlow.Multithreaded
                                );

        // Count is the number of returned result objects, which can differ from the number of
        // alerts.
        logger.Info($"Threat alert stats. Count: {statsCurrentValue.Count} Time: {timer.Elapsed}");

        return statsCurrentValue;
    }
}
