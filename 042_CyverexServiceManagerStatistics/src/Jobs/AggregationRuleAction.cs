using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;

namespace Cyverex.ServiceManager.Statistics.Jobs;

/// <summary>
/// Represents an aggregation rule action that evaluates the configured aggregation rules.
/// </summary>
internal sealed class AggregationRuleAction
    : JobActionBase<aggregationRuleActionConfig>
{
    private readonly IStatsAggregationService aggregationService;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="AggregationRuleAction"/> class.
    /// </summary>
    /// <param name="aggregationService">The aggregation service to use for computing aggregations.</param>
    /// <param name="logger">The logger instance for logging.</param>
    public AggregationRuleAction(IStatsAggregationService aggregationService, ILog logger)
        : base(logger)
    {
        this.aggregationService = aggregationService;
    }

    /// <inheritdoc />
    protected override async Task<actionResult> SafeExecuteAsync(aggregationRuleActionConfig actionConfig, IJobActionContext context)
    {
        // Load all aggregation rules that this action will execute
        var aggregationRules = await this.aggregationService
            .GetRulesAsync();

        foreach (var aggregationRule in aggregationRules)
        {
            // Checked before each rule so a cancelled job starts no further rule; a rule already
            // running gets the token instead.
            context
                .ThrowIfCancellationRequested();

            // Log execution initiation
            await context.Messages
                .ReportAsync(Messages.Stats_ProcessingAggregationRule, aggregationRule.Name);

            // A failing rule is reported and skipped so the remaining rules still run; the loop
            // goes on to the next rule.
            try
            {
                // Evaluate aggregation rule
                await this.aggregationService
                    .ProcessRuleAsync(aggregationRule, context.CancellationToken);
            }
            catch (Exception ex) when (!context.IsCancellationRequested || ex is not OperationCanceledException)
            {
                // Report unexpected exceptions
                await context.Messages.ReportErrorAsync(
                    Messages.Stats_FailedProcessAggregationRule,
                    aggregationRule.Name,
                    ex.Message);
            }
        }

        // Success is returned even when some rules failed, since those failures were only
        // reported.
        return context.AllocateResult<commonActionResult>(executionResult.success);
    }
}
