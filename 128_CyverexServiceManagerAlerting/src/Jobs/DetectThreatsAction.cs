/*
 * Runs a risk-identifier alert rule's data-source script and hands the detected items to later job
 * steps. SafeExecuteAsync screens the rule's type and script path. RunRuleSafeAsync then loads the
 * script, works out a record cap, runs the script and drops null items. It also resets the rule's
 * verification-message links, reports counts and turns the highest message severity under this
 * action into the result. Items are stored in the job arguments as "TargetItems", and an empty run
 * marks rule execution as aborted.
 */
using Ensure.That;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Scripting.Contracts;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Jobs
{
    internal sealed class DetectThreatsAction : JobActionBase<detectThreatsActionConfig>
    {
        private readonly IRequestService requestService;
        private readonly IScriptingService scriptingService;
        private readonly IMessagesService messagesService;

        public DetectThreatsAction(
            IRequestService requestService,
            IScriptingService scriptingService,
            IMessagesService messagesService,
            ILog logger)
            : base(logger)
        {
            this.messagesService = messagesService;
            this.requestService = requestService;
            this.scriptingService = scriptingService;
        }

        protected override async Task<actionResult> SafeExecuteAsync(detectThreatsActionConfig detectActionconfig, IJobActionContext context)
        {
            var rule = context.JobContext.Rule.ToDerivedType<riskAssessmentAlertRule>();

            // True when the risk-identifier flag is missing, when dataSourceScript is null (null
            // != false holds) or when its path is empty; such rules end with a warning result.
            if (!rule.ruleType.HasFlag(alertRuleType.riskIdentifier) || rule.dataSourceScript?.objectPath.IsEmpty() != false)
            {
                logger.Warn($"Skipping threat detection for {rule.GetId()} Type: {rule.ruleType} Script: {rule.dataSourceScript}");

                return context.AllocateResult<commonActionResult>(executionResult.warning, true);
            }

            return await this.RunRuleSafeAsync(context, rule, detectActionconfig);
        }

        private async Task<actionResult> RunRuleSafeAsync(
            IJobActionContext context,
            alertRule rule,
            detectThreatsActionConfig detectActionconfig)
        {
            // Only an empty path takes this early exit; a null dataSourceScript gives null here,
            // which is not true.
            if (rule.dataSourceScript?.objectPath.IsEmpty() == true)
            {
                return context.AllocateResult<commonActionResult>(executionResult.success, false, true);
            }

            logger.Info($"Running data script for {rule.GetId()}");

            var script = await this.scriptingService.LoadScriptWithDependenciesAsync(rule.dataSourceScript.objectPath);

            if (script is null)
            {
                logger.Error($"Script specified in rule {rule.GetId()} cannot be found");

                throw new Exception(Errors.Scripting_ScriptIsMissing);
            }

            var scriptArguments = rule.Clone();

            // Stays unlimited unless the config or the risk settings give a positive cap.
            var maxRecords = int.MaxValue;

            // A missing or negative maxAlertCount defers to the global setting, while an explicit
            // 0 is used as is and caps the output at zero items.
            if (!detectActionconfig.maxAlertCount.HasValue || detectActionconfig.maxAlertCount < 0)
            {
                var riskSettings = await requestService.TryGetAsync<riskAssessmentSettings>(GraphPath.RiskSettings);

                if (riskSettings?.detectionRuleMaxResultCount > 0)
                {
                    maxRecords = riskSettings.detectionRuleMaxResultCount;
                }
            }
            else
            {
                maxRecords = detectActionconfig.maxAlertCount.GetValueOrDefault();
            }

            // The script is asked for one record more than the cap so that overflow can be
            // detected: a cap of 100 requests 101, and 101 returned items trigger the limit
            // warning and a trim to 100. int.MaxValue is passed unchanged because adding one would
            // overflow.
            scriptArguments.Set("maxRecords", maxRecords == int.MaxValue ? maxRecords : maxRecords + 1);

            var output = await this.scriptingService.GetDataSourceItemsAsync(
                script,
                scriptArguments,
                rule.GetId() ?? "");

            var items = output;

            if (items?.Any(a => a is null) == true)
            {
                logger.Warn($"Rule {rule.name ?? rule.id} is producing null output");
                items = items.Where(a => a is not null);
            }

            // All earlier lastVerificationMessages links are removed before reporting, so only
            // this run's limit warning stays linked to the rule.
            var unlinkPath = GraphPath.Build(rule.objectPath, nameof(riskAssessmentAlertRule.lastVerificationMessages));

            await this.requestService.UnlinkAsync(unlinkPath, null);

            var result = context.AllocateResult<commonActionResult>(executionResult.success);

            if (items?.Count() > maxRecords)
            {
                var message = await context.Messages.ReportWarningAsync(Messages.Alerting_ThreatsCountLimited.SafeFormat(maxRecords, maxRecords));

                if (message?.objectPath is not null)
                {
                    await this.requestService.LinkAsync(unlinkPath, message.objectPath);
                }

                // ToArray materialises the trimmed sequence so later Count and Any calls do not
                // enumerate the script output again.
                items = items.Take(maxRecords).ToArray();
            }
            else if (items?.Any() == true)
            {
                await context.Messages.ReportAsync(Messages.Alerting_DetectedThreatsCount.SafeFormat(items.Count()), severity.informational);
            }

            // Covers the messages reported under this action above. The limit warning is only a
            // warning and does not flip the result; error or critical messages turn it into
            // failure, and any other severity leaves success.
            var highestSeverity = await messagesService.GetHighestSeverityByParentAsync(context.ActionId);

            switch (highestSeverity)
            {
                case severity.error:
                    {
                        result.executionResult = executionResult.failure;

                        break;
                    }

                case severity.critical:
                    {
                        result.executionResult = executionResult.failure;

                        break;
                    }
            }

            // In the aborted branch no stats are set and no TargetItems are written.
            if (items == null || !items.Any())
            {
                result.ruleExecutionAborted = true;
            }
            else
            {
                context.JobContext.Args.Set("TargetItems", items.EnsureArray());
                result.stats = new[]
                {
                    new integerStatsCounter
                    {
                        name = CounterName.DetectedItemCount,
                        value = items?.Count() ?? 0
                    }
                };
            }

            return result;
        }
    }
}
