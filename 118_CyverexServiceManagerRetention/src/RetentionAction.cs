/*
 * Runs one retention step of a job. It reads the action's config and loads the retention rules,
 * which the alert service validates first. It then applies each enabled rule in turn, collecting
 * the deleted count for each object type as stats. Afterwards it asks the server to refresh its
 * dictionaries. A failing rule or a failing dictionary update is reported to the job's messages
 * and logged without stopping the action, while cancellation and other errors are logged and
 * rethrown.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Retention.Contracts;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Retention
{
    /// <summary>
    /// Retention action implementation
    /// </summary>
    public sealed class RetentionAction : IJobAction
    {
        readonly ILog logger;
        readonly IRequestService requestService;
        readonly IRetentionService retentionService;
        readonly IQueryFactory queryFactory;
        readonly IDisplayTypes displayTypes;
        readonly IRetentionAlertService retentionAlertService;

        /// <summary>
        /// Dependencies are stored as given, with no null checks here, so a missing service only
        /// shows up when it is first used.
        /// </summary>
        public RetentionAction(IRetentionService retentionService, IRequestService requestService, IQueryFactory queryFactory, IDisplayTypes displayTypes, IRetentionAlertService retentionAlertService,
            ILog logger)
        {
            this.retentionService = retentionService;
            this.requestService = requestService;
            this.queryFactory = queryFactory;
            this.logger = logger;
            this.displayTypes = displayTypes;
            this.retentionAlertService = retentionAlertService;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var retentionConfig = context.GetConfig<retentionActionConfig>();

            // A missing config throws before any rule runs, and because this sits outside the try
            // block it is not logged by the catch below.
            EnsureArg.IsNotNull(retentionConfig);

            logger.Info($"Starting the retention action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // Process the retention action

            try
            {
                // The counters hold one entry per object type per rule. If two rules both delete
                // the same type, two entries with the same name appear rather than one summed
                // entry.
                var counters = await ProcessRulesAsync(context);

                counters.Sum(item => item.value);

                // This runs even when every rule failed, because rule errors are absorbed inside
                // ProcessRulesAsync. Its own failure is absorbed as well.
                await UpdateDictionariesAsync(context);

                // Success

                logger.Info("Retention action has been completed.");

                // Success is returned whenever no exception escapes, even if some rules were
                // reported as failed through the job messages.
                return new commonActionResult
                {
                    id = context.ActionId,
                    name = retentionConfig.name,
                    executionResult = executionResult.success,
                    stats = counters,
                    errors = null
                };
            }
            catch (Exception e)
            {
                logger.Error($"Failed to perform retention action.", e);
                // Rethrowing lets the job framework still see the exception, including an
                // OperationCanceledException raised between rules.
                throw;
            }
        }

        /// <summary>
        /// Processes retention rules sequentially.
        /// </summary>
        async Task<integerStatsCounter[]> ProcessRulesAsync(IJobActionContext context)
        {
            var result = new List<integerStatsCounter>();
            // Rules are applied sequentially in the order this call returns them.
            var rules = await retentionService.GetRulesAsync();

            // Evaluate any rules problems

            await retentionAlertService.ValidateRulesAsync(rules);

            // Execute enabled rules one by one

            foreach (var rule in rules)
            {
                // Skip disabled rules

                if (rule.disabled)
                {
                    logger.Warn($"Skipping rule {rule} since it's disabled");
                    continue;
                }

                try
                {
                    // Cancellation is checked between rules; the resulting exception stops the
                    // loop and propagates to the caller.
                    context.CancellationToken.ThrowIfCancellationRequested();

                    // Each rule gets its own event-log entry before it runs, so the log shows
                    // which rule was in progress if it fails or is cancelled.
                    await context.Messages.LogEventAsync(null, null, EventLogId.ProcessingRetentionRule, null, null, rule.name);

                    var ruleResult = await retentionService.PerformRetentionAsync(rule, context.CancellationToken);

                    // When Items is null or empty, no counters are added for this rule.
                    if (ruleResult.Items?.Any() == true)
                    {
                        foreach (var item in ruleResult.Items)
                        {
                            var displayName = displayTypes.GetDisplayType(item.ObjectType);

                            // For example, a display type of Task with 12 deletions gives a
                            // counter named "Deleted 'Task' Items" with value 12.
                            result.Add(new integerStatsCounter { name = $"Deleted '{displayName}' Items", value = (int)item.DeletedCount });
                            logger.Info($"Deleted {displayName} count: {item.DeletedCount}");
                        }
                    }
                }
                catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                {
                    // This path is taken only when the job's own token requested cancellation. An
                    // OperationCanceledException from any other source falls to the general
                    // handler and counts as a rule failure.
                    throw;
                }
                catch (Exception e)
                {
                    // The failed rule is reported and logged, then the loop moves on to the next
                    // rule, so the failed rule contributes no counters.
                    await context.Messages.ReportErrorAsync(Messages.Jobs_RetentionRuleFailed, rule.name, e.Message);
                    logger.Error($"Failed to process retention rule {rule.name}.", e);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Compacts the storage.
        /// </summary>
        async Task ShrinkStorageAsync(IJobActionContext context)
        {
            try
            {
                await context.Messages.ReportAsync(Messages.Job_RetentionCompactStorage, severity.informational);

                await retentionService.CompactStorageAsync();
            }
            catch (Exception e)
            {
                await context.Messages.ReportErrorAsync(Messages.Job_RetentionCompactStorageFailed, e.Message);

                logger.Error($"Failed to compact storage.", e);
            }
        }

        /// <summary>
        /// Notifies the server about the new dictionaries.
        /// </summary>
        async Task UpdateDictionariesAsync(IJobActionContext context)
        {
            try
            {
                // An informational message is posted before the request so the job output shows
                // the update step even if it then fails.
                await context.Messages.ReportAsync(Messages.Jobs_RetentionDictionaryUpdate, severity.informational);

                // The request service executes the server action at the graph path built from
                // these two segments.
                await requestService.ExecuteActionAsync(GraphPath.Build("dictionary", "cyverex.graph.update"));
            }
            catch (Exception e)
            {
                // The error is reported to the job messages instead of thrown, so the action
                // result stays successful.
                await context.Messages.ReportErrorAsync(Messages.Jobs_RetentionDictionaryUpdateFailed, e.Message);

                logger.Error($"Failed to update dictionaries.", e);
            }
        }
    }
}
