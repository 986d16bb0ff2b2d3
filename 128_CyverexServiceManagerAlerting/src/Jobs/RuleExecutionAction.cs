/*
 * Runs a set of alert rules as one job action and merges their outcomes into a single result.
 * ExecuteAsync takes the enabled rule links listed in the action config or, when no list is
 * configured, searches the alert rules with the configured filter. It reads the risk settings to
 * choose a parallelism degree and hands each rule to RunRuleAsync through PartitionAsync.
 * RunRuleAsync loads the rule, starts it through the job services with the config's test mode, and
 * waits for it to complete. A per-rule failure is returned as a warning result instead of being
 * thrown.
 */
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Alerting.Jobs
{
    internal sealed class RuleExecutionAction : IJobAction
    {
        private readonly ILog logger;

        private readonly IRequestService requestService;

        private readonly IJobServices jobServices;

        public RuleExecutionAction(
            IRequestService requestService,
            IJobServices jobServices,
            ILog logger)
        {
            this.requestService = requestService;
            this.jobServices = jobServices;

            this.logger = logger;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var rulesActionConfig = context.GetConfig<rulesExecutionActionConfig>();
            EnsureArg.IsNotNull(rulesActionConfig);

            this.logger.Info($"Starting the alert rule execution action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            try
            {
                // Yields null only when the config has no rule list at all; an empty or fully
                // disabled list yields an empty sequence, so the filter query below is skipped and
                // the idle-run branch is taken.
                IEnumerable<softLink> rules = rulesActionConfig.rules?.Where(a => !a.disabled).Select(a => a.rule);
                if (rules == null && !string.IsNullOrEmpty(rulesActionConfig.rulesFilter))
                {
                    rules = await this.QueryRules(rulesActionConfig.rulesFilter);
                }

                // With nothing to run, the action reports an informational message and ends as an
                // idle success rather than a failure.
                if (rules == null || !rules.Any())
                {
                    this.logger.Warn("No enabled rules found by the rule execution job");
                    await context.Messages.ReportAsync(Messages.Alerting_DetectionNoRuleFound, severity.informational);
                    return context.AllocateResult<commonActionResult>(executionResult.success, idleRun: true);
                }

                // The risk settings may be missing; TryGetAsync then yields null, which the
                // parallelism choice below allows for.
                var riskSettings = await this.requestService.TryGetAsync<riskAssessmentSettings>(GraphPath.RiskSettings);

                // A null settings object or a degree of zero or less makes the comparison false,
                // so 5 is used; for example, a degree of 8 gives 8 and a degree of 0 gives 5.
                int? maxRuleParallelism = riskSettings?.detectionRuleParallelismDegree > 0
                    ? riskSettings?.detectionRuleParallelismDegree
                    : 5;

                IEnumerable<actionResult> results = await rules.PartitionAsync(maxRuleParallelism!.Value, (rule) => this.RunRuleAsync(rule, context, rulesActionConfig));
                commonActionResult result = context.ConsolidateResults<commonActionResult>(results);
                if (result.executionResult == executionResult.warning)
                {
                    if (results.Any(a => a.executionResult == executionResult.success || a.executionResult == executionResult.warning))
                    {
                        result.executionResult = executionResult.warning;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                await context.Messages.ReportErrorAsync(ex.Message);
                this.logger.Error("Failed to perform run query action.", ex);
                // Unexpected failures are reported and logged, then rethrown so the job sees the
                // action as failed.
                throw;
            }
        }

        /// <summary>
        /// Searches all alert rules matching the filter and returns them as soft links, so filtered
        /// rules follow the same path as rules listed in the config.
        /// </summary>
        private async Task<IEnumerable<softLink>> QueryRules(string filter)
        {
            var queryOptions = new[] { new FilterOption(filter) };
            List<GraphObject> queryResult = await this.requestService.SearchAllAsync(GraphPath.AlertRules, options: queryOptions);

            this.logger.Info($"Rule execution action filter found {queryResult.Count} matching rules");

            return queryResult.Select(x => x.ToSoftLink());
        }

        private async Task<actionResult> RunRuleAsync(softLink ruleLink, IJobActionContext context, rulesExecutionActionConfig actionConfig)
        {
            // Checked before each rule so that rules not yet started are skipped once the job is
            // cancelled.
            context.ThrowIfCancellationRequested();

            alertRule rule = await this.requestService.TryGetAsync<alertRule>(GraphPath.Build(GraphPath.AlertRules, ruleLink.GetId()), null, null, ExecutionFlow.Direct);
            if (rule == null)
            {
                this.logger.Warn($"Alert rule {ruleLink.GetId()} cannot be found");
                // A rule that no longer exists counts as an idle success, so one stale link does
                // not fail the batch.
                return context.AllocateResult<commonActionResult>(executionResult.success, idleRun: true);
            }

            try
            {
                var parameters = new ruleParameters();
                // Passes the action's test mode on to the rule run as the testMode value of its
                // raise-threat-alert action.
                parameters.SetFullActionValue<raiseThreatAlertActionConfig>(a => a.testMode, actionConfig.testMode);

                this.logger.Info($"Running alerting rule {rule}");
                // The rule is started under the risk assessment rules path using the id of the
                // alert rule just loaded; a null record is treated as an idle run.
                ruleExecutionRecord record = await this.jobServices.StartRuleAsync(GraphPath.Build(GraphPath.RiskAssessmentRules, rule.id), null, false, parameters, context.FullExecutionPath);
                if (record == null)
                {
                    return context.AllocateResult<commonActionResult>(executionResult.success, idleRun: true);
                }

                await context.Messages.ReportAsync(rule, Messages.Alerting_DetectionRuleStarted, rule.name);

                actionResult result = await this.jobServices.WaitForCompletionAsync(record, context.CancellationToken);

                await context.Messages.ReportAsync(rule, Messages.Alerting_DetectionRuleCompleted, rule.name);

                return result;
            }
            catch (Exception ex)
            {
                // If the exception came from cancellation, cancellation is rethrown here instead
                // of being turned into a warning result.
                context.ThrowIfCancellationRequested();
                this.logger.Error($"Failed executing rule {rule.name} with id {rule.id}.", ex);
                await context.Messages.ReportErrorAsync(Errors.AlertRules_FailedExecuting, rule.name, ex.Message);
                // Other failures become a warning result carrying the exception's errors, so this
                // rule's error is returned with its result instead of being thrown.
                return context.AllocateResult<commonActionResult>(executionResult.warning, errors: ex.ToExecutionErrors());
            }
        }
    }
}
