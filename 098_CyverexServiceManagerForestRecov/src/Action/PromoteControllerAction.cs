/*
 * Promotes a managed host to a domain controller during forest recovery by building an
 * install-controller command and running it through the AgentAction base, with a separate
 * verification pass that checks the host first. Both ExecuteAsync and VerifyAsync read the backup
 * location from the last access-backup result stored in the job context, so a backup-based install
 * needs that action to have run earlier in the same job. The replication source comes from
 * configuration or, when that is empty, from the recovery workflow's recorded item states.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    /// Holds only the workflow factory; logging and agent commands go through the AgentAction base.
    /// </summary>
    public sealed class PromoteControllerAction : AgentAction
    {
        private readonly IRecoveryWorkflowFactory recoveryWorkflowFactory;

        #region Construction

        public PromoteControllerAction(
            ILog logger,
                                         IRequestService requestService,
            IAgentTaskService agentTaskService,
                                         IRecoveryWorkflowFactory recoveryWorkflowFactory) : base(logger, agentTaskService, requestService)
        {
            this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        }
        #endregion Construction

        /// <summary>
        /// Config is required; the workflow is consulted only when no replication partner is
        /// configured, and the agent command is issued last.
        /// </summary>
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<promoteControllerActionConfig>();
            EnsureArg.IsNotNull(actionConfig);

            Logger.Info($"Starting the DC installation action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            // Prefers the resolved file list from the latest access-backup result and, when that
            // list is null or empty, falls back to the single backupFile as a one-element list;
            // with no result at all backupPaths stays null and the install runs without backup
            // media.
            var accessBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
            var backupPaths = accessBackup?.resolvedFilePaths;
            if (backupPaths == null || !backupPaths.Any())
            {
                if (!string.IsNullOrEmpty(accessBackup?.backupFile))
                {
                    backupPaths = new[] { accessBackup?.backupFile };
                }
            }

            var replicationPartner = actionConfig.replicationPartner;

            if (string.IsNullOrEmpty(replicationPartner))
            {
                var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
                var currentItem = await workflow.GetCurrentItemAsync(context);
                // Asks for item states in the current item's domain, passing both controller
                // recovery methods, clean-OS restore and restore-from-backup.
                var states = await workflow.GetItemStatesAsync(
                                     currentItem.Settings.domainName,
                                     controllerRecoveryMethod.restoreToCleanOS,
                                     controllerRecoveryMethod.restoreFromBackup);

                // Keeps items that neither failed nor warned, plus failed or warned items whose
                // last completed stage is availability, so an item that warned after reaching
                // availability is still a partner candidate.
                states = states.Where(item =>
                                          !(item.ExecutionResult == executionResult.failure || item.ExecutionResult == executionResult.warning)
                                          || item.LastCompletedStage == recoveryStage.availability)
                               .ToArray();
                if (!states.Any())
                {
                    // With no usable state there is nothing to replicate from, so the action stops
                    // with a not-found error naming the current item.
                    throw new NotFoundException(
                        string.Format(Resources.Errors.Forest_ReplicationPartnerNotFound, currentItem.Settings.name));
                }

                // Prefers a candidate whose saved controller held the RID role; a missing role
                // list counts as no match, and otherwise the first remaining candidate is used.
                var state = states.FirstOrDefault(
                    a => a.Item.Target.SavedController.fsmoRoles?.Contains("RID") == true);
                if (state == null)
                {
                    state = states.FirstOrDefault();
                }

                replicationPartner = state.Item.Settings.name;
            }

            installControllerCommand installControllerCommand;
            // Missing or empty paths give a plain install; otherwise an install-from-media command
            // takes the first path as the main backup and the rest as alternates, e.g. [a, b, c]
            // gives backupPath a and alternateBackupPath [b, c].
            if (backupPaths == null || !backupPaths.Any())
            {
                installControllerCommand = new installControllerCommand();
            }
            else
            {
                installControllerCommand = new installControllerIfmCommand
                {
                    backupPath = backupPaths?.FirstOrDefault(),
                    alternateBackupPath = backupPaths?.Skip(1).ToArray(),
                    passphrase = accessBackup.passphrase
                };
            }

            // Shared settings are set after the command type is chosen so both variants get them.
            installControllerCommand.dnsDomainName = actionConfig.dnsDomainName;
            installControllerCommand.adminUserPassword = actionConfig.domainUserPassword;
            installControllerCommand.adminUserName = actionConfig.domainUserName;
            installControllerCommand.dSRMPassword = actionConfig.dSRMPassword;
            installControllerCommand.globalCatalog = actionConfig.setAsGlobalCatalogServer;
            installControllerCommand.targetDBDirPath = actionConfig.databasePath;
            installControllerCommand.targetLogDirPath = actionConfig.logPath;
            installControllerCommand.targetSysvolPath = actionConfig.sYSVOLPath;
            installControllerCommand.installDns = actionConfig.installDnsServer;
            installControllerCommand.replicationSourceDC = replicationPartner;
            installControllerCommand.siteName = actionConfig.siteName;
            // The debug line leaves out both passwords.
            Logger.Debug($"Domain: {installControllerCommand.dnsDomainName} User: {installControllerCommand.adminUserName} Partner: {installControllerCommand.replicationSourceDC} Site: {installControllerCommand.siteName} GC: {installControllerCommand.globalCatalog} DNS: {installControllerCommand.installDns} DB: {installControllerCommand.targetDBDirPath} Log: {installControllerCommand.targetLogDirPath} SYSVOL: {installControllerCommand.targetSysvolPath}");
            // The base class's agentActionResult becomes this action's result.
            return await ExecuteCommandAsync<agentActionResult>(context, installControllerCommand);
        }

        /// <summary>
        /// Checks run in order: host info, optional restore validation, then network isolation; a
        /// reported problem does not stop later checks, so one pass can report several errors.
        /// </summary>
        public override async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            try
            {
                var actionConfig = context.GetConfig<promoteControllerActionConfig>();

                var checkHostResult = await ExecuteCommandAsync<agentActionResult>(
                                          context,
                                          new hostInfoCommand());
                var hostInfo = checkHostResult?.commandResult as hostInfoCommandResult;

                // Missing host info is an error, and so is a host that already reports domain
                // controller info, named by the managed host's object name.
                if (hostInfo?.hostInfo == null)
                {
                    await ReportVerificationAsync(context, severity.error, Resources.Errors.Forest_NoHostInfo, severity.error);
                }
                else if (hostInfo?.hostInfo.dcInfo != null)
                {
                    await ReportVerificationAsync(
                        context,
                        severity.error,
                        Resources.Errors.Forest_TargetHostADAllreadyInstalled,
                        actionConfig.managedHost?.objectName);
                }

                // Repeats the path resolution from ExecuteAsync so the media validated is the
                // media the install will use.
                var accessBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
                var backupPaths = accessBackup?.resolvedFilePaths;
                if (backupPaths == null || !backupPaths.Any())
                {
                    if (!string.IsNullOrEmpty(accessBackup?.backupFile))
                    {
                        backupPaths = new[] { accessBackup?.backupFile };
                    }
                }

                if (backupPaths != null && backupPaths.Any())
                {
                    // Validation uses the install's database, log and SYSVOL target paths, with
                    // the CRC32 check turned off.
                    var command = new validateRestoreCommand
                    {
                        backupPath = backupPaths?.FirstOrDefault(),
                        alternateBackupPath = backupPaths?.Skip(1).ToArray(),
                        targetDBDirPath = actionConfig.databasePath,
                        targetLogDirPath = actionConfig.logPath,
                        targetSysvolPath = actionConfig.sYSVOLPath,
                        skipCRC32Check = true,
                        passphrase = accessBackup.passphrase
                    };

                    var result = await ExecuteCommandAsync<agentActionResult>(context, command);
                    await ReportVerificationCommandResultAsync(context, result.commandResult);
                }

                // The isolation check is skipped when the factory returns no workflow.
                var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);
                if (workflow != null)
                {
                    var currentItem = await workflow.GetCurrentItemAsync(context);
                    // DNS names cover every workflow item name plus the forest and its domain
                    // names, deduplicated; NetBIOS names are the target controllers of all items,
                    // and both go to the isolation check with the current item's client DNS
                    // addresses.
                    var localDomainsAndForest = workflow.Items.Select(a => a.Settings.name).ToList();
                    localDomainsAndForest.Add(workflow.Forest.Name);
                    localDomainsAndForest.AddRange(workflow.Forest.Domains.Select(a => a.Name));
                    var localControllers = workflow.Items.Select(a => a.Target.ControllerNetbiosName).ToList();

                    var command = new checkIsolationCommand
                    {
                        dnsServerIPAddresses = currentItem.ClientDnsAddresses,
                        dnsNames = localDomainsAndForest.Distinct().ToArray(),
                        netbiosNames = localControllers.Distinct().ToArray()
                    };

                    var result = await ExecuteCommandAsync<agentActionResult>(context, command);
                    await ReportVerificationCommandResultAsync(context, result.commandResult);
                }

                return context.CreateCommonVerificationResult();
            }
            catch (System.Exception ex)
            {
                // Any failure is recorded as a verification error with its message and then
                // rethrown, so the caller still sees the exception.
                await ReportVerificationAsync(context, severity.error, ex.Message);
                throw;
            }
        }
    }
}
