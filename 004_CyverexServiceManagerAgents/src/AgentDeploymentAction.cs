/*
 * Installs or updates the agent on one managed host and makes sure its service is running, as a
 * single job action. ExecuteAsync checks the action config and turns any failure from
 * ExecuteActionSafeAsync into a ServerErrorException. ExecuteActionSafeAsync looks up the host's
 * agent and the installer version, then calls UpdateAgentRemotelyAsync, and it can tolerate a
 * failure there when a matching agent is already online. VerifyAsync runs the same execution and
 * reports its errors against the action's target.
 */
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Agents
{
    public sealed class AgentDeploymentAction : IJobAction
    {
        private readonly ILog _logger;
        private readonly IRequestService _requestService;
        private readonly IAgentManagementService _agentService;

        public AgentDeploymentAction(
            IRequestService requestService,
            IAgentManagementService agentService,
            ILog logger)
        {
            _requestService = requestService;
            _agentService = agentService;
            _logger = logger;
        }

        public async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionCfg = context.GetConfig<agentDeploymentActionConfig>();
            EnsureThat.EnsureArg.IsNotNull(actionCfg);
            _logger.Info("Starting agent deployment action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);

            // This check sits before the try block, so a missing host surfaces as
            // BadRequestException rather than being wrapped as a server error.
            if (actionCfg.managedHost == null)
            {
                throw new BadRequestException(string.Format(Errors.Agents_DeployActionIsNotConfigured, actionCfg.name));
            }

            try
            {
                var result = await ExecuteActionSafeAsync(context, actionCfg);
                return result;
            }
            catch (Exception ex)
            {
                // Every deployment failure, including one the fallback rethrows, becomes a
                // ServerErrorException that carries the host name and the original message; the
                // inner exception is only logged.
                _logger.Error("Failed to perform agent deployment action.", ex);
                throw new ServerErrorException(string.Format(Messages.Agents_InstallationFailed, actionCfg.managedHost?.objectName, ex.Message));
            }
        }

        /// <summary>
        /// Verification performs the full execution, not a dry run; result errors are reported once
        /// per distinct message, and an exception is reported and then rethrown unchanged.
        /// </summary>
        public async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            try
            {
                var result = await ExecuteAsync(context);
                if (result.errors?.Any() == true)
                {
                    foreach (var err in result.errors.DistinctBy(h => h.message))
                    {
                        await ReportVerificationAsync(context, severity.error, err.message);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                await ReportVerificationAsync(context, severity.error, ex.Message);
                throw;
            }
        }

        private async Task<actionResult> ExecuteActionSafeAsync(
            IJobActionContext context,
            agentDeploymentActionConfig actionCfg)
        {
            // The agent object may be absent; a null agent forces installation below and rules out
            // the fallback on failure.
            var agent = await _requestService.TryGetAsync<agent>(GraphPath.Build(actionCfg.managedHost.objectPath, nameof(managedHost.agent)));
            var installerVersion = await _agentService.GetAgentInstallerVersionAsync();
            try
            {
                await UpdateAgentRemotelyAsync(context, actionCfg, agent, installerVersion);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to access/update agent remotely.", ex);
                // We might continue with compatible preinstalled agent not found
                if (agent == null || actionCfg.forceInstallation || agent.compoundStatus != agentCompoundStatus.online || !IsAgentCompatible(installerVersion, new Version(agent.version)))
                {
                    throw;
                }

                _logger.Info("Continue working with compatible preinstalled agent");
            }

            // Success is returned both after a normal update and after a tolerated failure.
            return new commonActionResult()
            {
                id = context.ActionId,
                name = actionCfg.name,
                executionResult = executionResult.success
            };
        }

        private async Task UpdateAgentRemotelyAsync(IJobActionContext context, agentDeploymentActionConfig actionCfg, agent? agent, Version installerVersion)
        {
            var currentVersion = await _agentService.GetAgentVersionAsync(actionCfg.managedHost.id);
            // Installs when no version is reported, installation is forced, the agent is missing
            // or not approved, or the installer is newer. E.g. installer 2.1 over 2.0 installs,
            // while equal versions on an approved agent only log AgentAlreadyInstalled. The
            // installerVersion null check applies only to the version comparison, since && binds
            // tighter than ||.
            if (currentVersion == null ||
                actionCfg.forceInstallation ||
                agent?.registrationStatus != agentRegistrationStatus.approved ||
                installerVersion != null && installerVersion > currentVersion)
            {
                // Cancellation is checked only here, before the remote deploy call starts.
                context.ThrowIfCancellationRequested();
                await context.Messages.ReportAsync(Messages.Agents_Installing, actionCfg.managedHost.objectName, installerVersion, currentVersion?.ToString() ?? Messages.Agents_VersionNone );
                deployStatus? status = await _requestService.ExecuteActionAsync(GraphPath.Build(actionCfg.managedHost.objectPath, "cyverex.graph.deployAgent")) as deployStatus; 
                // Status code 3010 adds a reboot-pending message and a non-empty
                // pendingRebootReason adds a warning; the plain success message follows in every
                // case.
                if (status?.errorCode == 3010)
                {
                    await context.Messages.ReportAsync(Messages.Agents_InstalledSuccessfullyRebootPending, actionCfg.managedHost.objectName);
                }

                if (!string.IsNullOrEmpty(status?.pendingRebootReason))
                {
                    await context.Messages.ReportWarningAsync(Messages.Agents_RebootRequiredWarning, actionCfg.managedHost.objectName);
                }

                await context.Messages.ReportAsync(Messages.Agents_InstalledSuccessfully, actionCfg.managedHost.objectName);
            }
            else
            {
                await context.Messages.LogEventAsync(actionCfg.managedHost, actionCfg.managedHost, Logging.Contracts.EventLogId.AgentAlreadyInstalled, null, null, actionCfg.managedHost.objectName);
            }

            // Runs after both branches, so an agent that is already current but stopped is still
            // started.
            if (!await _agentService.IsAgentStartedAsync(actionCfg.managedHost.id))
            {
                await context.Messages.ReportAsync(Messages.Agents_StartingService, actionCfg.managedHost.objectName);
                await _agentService.StartAgentAsync(actionCfg.managedHost.id);
            }
        }

        /// <summary>
        /// Compatible means exactly equal versions, so a newer or older preinstalled agent does not
        /// qualify.
        /// </summary>
        private bool IsAgentCompatible(System.Version current, System.Version existing)
        {
            return existing == current;
        }

        private async Task ReportVerificationAsync(
            IJobActionContext agenActionContext,
            severity severity,
            string message)
        {
            // VerifyAsync does not hold the config, so it is read here; reports go to actionTarget
            // when it is set, otherwise to the managed host.
            var actionCfg = agenActionContext.GetConfig<agentDeploymentActionConfig>();
            await agenActionContext.ReportVerificationtAsync(
                message,
                severity,
                actionCfg?.actionTarget ?? actionCfg?.managedHost);
        }
    }
}
