/*
 * Counts the risk-assessment rules that have open alerts, grouped by severity, by filling in the
 * hooks of ThreatSeverityStatsBaseService. It supplies the counter id, the counter name and
 * ReadCurrentStatDataAsync. That method runs one aggregated search and logs the number of result
 * objects and how long the search took.
 */
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Statistics;

public sealed class ThreatStatsService : ThreatSeverityStatsBaseService
{
    private readonly ILog logger;
    private readonly IRequestService requestService;

    public ThreatStatsService(IRequestService requestService, ITimeZones zones, ILog log,
        ILockedTaskRunnerFactory lockedTaskRunnerFactory)
        : base(requestService, zones, log, lockedTaskRunnerFactory)
    {
        this.requestService = requestService;
        logger = log;
    }

    protected override string ThreatsCounterId => "81F503CA-96A1-46BB-B2F3-A34A09A70468";
    public override string ThreatsCounterName => "ThreatsCounter";

    protected override async Task<IEnumerable<GraphObject>> ReadCurrentStatDataAsync()
    {
        // Keeps only rules with at least one open alert, grouped by severity with a count, so a
        // rule with no open alerts adds nothing to any group.
        var apply = new ApplyOption("openAlertCount gt 0", new[] { "severity" }, "count");

        // The timer lives until the method exits, so Elapsed in the log covers the whole search.
        using var timer = TimeWatcher.Create().Start();

        var result = await requestService.SearchAllAsync(
            GraphPath.RiskAssessmentRules,
            new[] { "severity" },
            new[] { apply },
            ExecutionFlow.ParallelAggregated);

        // Count here is the number of returned severity groups, not the number of rules.
        logger.Info($"Threat stats. Count: {result.Count} Time: {timer.Elapsed}");

        return result;
    }
}
