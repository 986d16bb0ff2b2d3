/*
 * Runs Active Directory health tests on the domain controllers that a forest recovery workflow
 * restored, and reports the findings. ExecuteAsync loads the workflow for the job instance and
 * takes its succeeded items. When the recovery site has an object path, it routes new messages
 * under that site. It then runs CheckHostHealthAsync for each eligible host, consolidates the
 * per-host results, and writes the consolidated execution result back to the site. VerifyAsync
 * only checks that a config exists and reports an idle success without contacting any host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.ForestRecovery.Models;
using log4net;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class ForestHealthCheckAction : IJobAction
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IAgentTaskService agentTaskService;
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;
        /// <summary>
        /// Default test set, used when the config selects no tests; it holds one test named "bpa"
        /// with no arguments.
        /// </summary>
        private readonly healthCheckTest[] healthTests;
        private readonly IMessagesService messageService;
        private readonly IBpaSeverityMapper bpaSeverityMapper;

        public ForestHealthCheckAction(ILog logger,
            IRecoveryWorkflowFactory recoveryWorkflowFactory, 
            IAgentTaskService agentTaskService, 
            IMessagesService messageService, IRequestService requestService,
            IBpaSeverityMapper bpaSeverityMapper)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.agentTaskService = agentTaskService;
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
            this.messageService = messageService;
            this.bpaSeverityMapper = bpaSeverityMapper;

            this.healthTests = new healthCheckTest[]
            {
                new healthCheckTest() { displayName = Resources.Messages.Forest_HealthTestBpa, description = Resources.Messages.Forest_HealthTestBpaDescription, name = "bpa", args = Array.Empty<string>()},
            };
        }

        public Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            // Throws when the action has no forestHealthCheckActionConfig; otherwise returns
            // success marked as an idle run.
            EnsureArg.IsNotNull(context.GetConfig<forestHealthCheckActionConfig>());


            logger.Info($"Starting the forest health check verification. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            return Task.FromResult((actionResult)new commonActionResult()
            {
                id = context.ActionId,
                executionResult = executionResult.success,
                idleRun = true,
                name = context.Name,
            });
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var config = context.GetConfig<forestHealthCheckActionConfig>();
            EnsureArg.IsNotNull(config);

            logger.Info($"Starting the forest health check action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var recoveryWorkflow = await recoveryWorkflowFactory.GetAsync(context.JobContext.JobInstanceId);

            var items = await recoveryWorkflow.GetSucceededItemsAsync();

            if (!items.Any())
            {
                // With no succeeded items a warning result is allocated, but execution still
                // continues; the partition below then has no hosts to check.
                context.AllocateResult<commonActionResult>(executionResult.warning, true);
            }

            var messages = context.Messages;

            var recoverySite = await recoveryWorkflow.GetRecoverySiteAsync();

            //unlink the previous health messages
            if(recoverySite?.objectPath != null)
            {
                // Messages are relinked under the site's "healthCheckMessages" path, so host
                // reports land beneath the recovery site; without a site object path, hosts report
                // straight to context.Messages.
                var parent = GraphPath.Build(recoverySite.objectPath, "healthCheckMessages");
                await messageService.UnlinkMessagesAsync(parent);
                messages = messageService.CreateLinkedMessages(messages, parent);
            }

            // config is non-null here because of the check above; a null or empty selectedTests
            // array falls back to the single default bpa test.
            var selectedTests = config?.selectedTests is { Length: > 0 } ? config.selectedTests : healthTests;

            // Items using the removeDC method, or with no target host, are skipped and contribute
            // no result; each remaining item yields one actionResult through PartitionAsync, which
            // is passed 10.
            var results = await items.Where(a => a.Item.Method != controllerRecoveryMethod.removeDC && a.Item.Target.Host != null).PartitionAsync<RecoveryItemState, actionResult>(10, (a) => CheckHostHealthAsync(context, a.Item, selectedTests, messages));

            var consolidatedResult = context.ConsolidateResults<commonActionResult>(results);

            //report the results to the recovery site
            if (recoverySite?.objectPath != null)
            {
                // Only objectType and lastHealthCheckResult are set, so the update carries just
                // the consolidated outcome.
                var updatedSite = new cloudRecoverySite() { objectType = recoverySite.objectType, lastHealthCheckResult = consolidatedResult.executionResult };

                await requestService.UpdateNoResponseAsync(recoverySite?.objectPath, updatedSite);
            }

            return consolidatedResult;
        }

        public async Task<actionResult> CheckHostHealthAsync(IJobActionContext context, IRecoveryWorkflowItem flowItem, healthCheckTest[] selectedTests, IActionMessages messages)
        {
            logger.Info($"Checking DC health {flowItem.Target?.TargetName}: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            // Any exception while checking a host becomes a failure result for that host instead
            // of propagating to ExecuteAsync.
            try
            {
                await messages.ReportAsync(Resources.Messages.Messages_RunningHealthTestDC, flowItem.Target?.TargetName);

                //check AD health
                var result = await agentTaskService.ExecuteCommandAsync<agentActionResult>(context, startTimeout: null, executionTimeout: null, managedHost: flowItem.Target.Host?.ToSoftLink(), command: new checkADHealthCommand() { tests = selectedTests });
                // A command result of any other type becomes null, so no per-test reporting
                // happens, but the raw agent result is still returned.
                var commandResult = result?.commandResult as checkADHealthCommandResult;
                
                if (commandResult?.testResults?.Any() == true)
                {
                    foreach (var test in commandResult?.testResults)
                    {
                        if(test.executionResult == executionResult.failure)
                        {
                            // The distinct error messages are joined with spaces, e.g. errors "A",
                            // "A", "B" give "A B"; when a test has no errors, the test's own
                            // message is used.
                            var errors = test.errors?.Any() == true ? string.Join(" ", test.errors?.Select(a => a.message)?.Distinct()) : test.message;

                            await messages.ReportErrorAsync(flowItem.Target?.RestoreSettings, Resources.Errors.Forest_HealthCheckTestFailed, test.test, flowItem.Target?.TargetName, errors);
                        }

                        if (test.bpaResults != null)
                        {
                            var issuesFound = false;

                            // BPA findings are logged in ascending Severity order; each is mapped
                            // to an event id by bpaSeverityMapper and logged with its properties
                            // as name/value pairs, with values formatted through string
                            // interpolation.
                            foreach (var bpa in test.bpaResults.OrderBy(a => a.Severity))
                            {
                                var severity = bpaSeverityMapper.GetSeverity(bpa);

                                await messages.LogEventAsync(flowItem.Target.Host, flowItem.Target?.RestoreSettings, severity, bpa.Properties.Select(kv => new keyValuePair() { name = kv.Key, value = $"{kv.Value}" }).ToArray(), null, bpa.Title);
                                issuesFound |= severity == EventLogId.HealthCheckBpaRuleError;
                            }
                        }
                    }
                }

                // The agent result is returned as is; failed tests are surfaced only as reported
                // errors, not by changing this result.
                return result;
            }
            catch (Exception ex)
            {
                // This error goes to context.Messages rather than the messages parameter, so it is
                // not linked under the recovery site.
                await context.Messages.ReportErrorAsync(flowItem.Target?.RestoreSettings, Resources.Errors.Forest_HealthCheckFailed, flowItem.Target?.TargetName, ex.Message);
                return context.AllocateResult<commonActionResult>(executionResult.failure, false, false, new[] { ex.ToExecutionError() });
            }
        }
    }
}
