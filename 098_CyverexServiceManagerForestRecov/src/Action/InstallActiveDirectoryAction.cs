/*
 * Builds and checks the agent command that installs Active Directory as a new forest on the
 * recovery target. GetCommandAsync merges the action config with the domain and forest values from
 * an earlier backup-info action in the same job, and config values win; it returns an
 * installForestCommand without running it. VerifyAsync runs agent checks one after another: host
 * info, restore validation against the most recent accessed backup, and an isolation check driven
 * by the recovery workflow. Each check adds its findings to the context's verification report. Any
 * exception during verification is reported and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class InstallActiveDirectoryAction : DCPromoBaseAction
{
    /// <summary>
    /// Supplies the DSRM password when the config leaves it null.
    /// </summary>
    private readonly IPasswordGenerator passwordGenerator;

    /// <summary>
    /// Resolves the recovery workflow by id; when it returns null, verification skips the isolation
    /// check.
    /// </summary>
    private readonly Contracts.IRecoveryWorkflowFactory recoveryWorkflowFactory;

    /// <summary>
    /// Reads the forest layout stored with a backup set, which is used to find the target
    /// controller's server DN.
    /// </summary>
    private readonly Contracts.IBackupMetadata backupMetadata;

    public InstallActiveDirectoryAction(ILog logger, IRequestService requestService, IPasswordGenerator passwordGenerator, IAgentTaskService agentTaskService,
        Contracts.IRecoveryWorkflowFactory recoveryWorkflowFactory, Contracts.IBackupMetadata backupMetadata) : base(logger, requestService, agentTaskService)
    {
        this.passwordGenerator = passwordGenerator;
        this.recoveryWorkflowFactory = recoveryWorkflowFactory;
        this.backupMetadata = backupMetadata;
    }

    /// <inheritdoc/>
    public override Task<agentCommand> GetCommandAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<installActiveDirectoryActionConfig>();

        // A null config stops the method with an argument exception before any command is built.
        EnsureArg.IsNotNull(actionConfig);

        Logger.Info($"Starting the Install AD action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        // Takes the result of a backup-info action that ran earlier in the job; if there is none,
        // or it holds another result type, backupResult is null and only config values remain.
        var backupResult = context.JobContext.GetActionResult<backupInfoActionResult>()?.commandResult as backupInfoCommandResult;

        // Config takes precedence, so with a null config domainMode and a backup domainMode
        // present, the backup's value is used.
        var domainMode = actionConfig.domainMode ?? backupResult?.domainMode;
        var forestMode = actionConfig.forestMode ?? backupResult?.forestMode;

        // When neither source gives a mode the request is rejected, because the command needs
        // numeric mode strings.
        if (!domainMode.HasValue)
        {
            throw new BadRequestException(Errors.Forest_InvalidDomainMode);
        }

        if (!forestMode.HasValue)
        {
            throw new BadRequestException(Errors.Forest_InvalidDomainMode);
        }

        // Modes are sent as the enum's underlying integer written as decimal text, and the NetBIOS
        // and DNS names fall back to the backup the same way as the modes.
        return Task.FromResult<agentCommand>(new installForestCommand
        {
            dnsDomainName = actionConfig.dnsDomainName ?? backupResult?.dnsDomainName,
            domainModeString = ((int) domainMode).ToString(),
            forestModeString = ((int) forestMode).ToString(),
            netBiosDomainName = actionConfig.netBiosDomainName ?? backupResult?.netBiosDomainName,
            installDns = actionConfig.installDnsServer,
            dSRMPassword = actionConfig.dSRMPassword ?? passwordGenerator.GenerateDefault(),
            targetDBDirPath = actionConfig.databasePath,
            targetLogDirPath = actionConfig.logPath,
            targetSysvolPath = actionConfig.sYSVOLPath
        });
    }

    /// <inheritdoc/>
    public override async Task<actionResult> VerifyAsync(IJobActionContext context)
    {
        try
        {
            var actionConfig = context.GetConfig<installActiveDirectoryActionConfig>();

            // Host info is fetched first: a missing hostInfo is reported as an error, and an
            // existing dcInfo means the target already runs AD.
            var hostResult = await ExecuteCommandAsync<agentActionResult>(context, new hostInfoCommand());
            var hostInfoCommandResult = hostResult.commandResult as hostInfoCommandResult;

            if (hostInfoCommandResult?.hostInfo is null)
            {
                await ReportVerificationAsync(
                    context, severity.error, Errors.Forest_NoHostInfo, severity.error);
            }
            else
            {
                if (hostInfoCommandResult?.hostInfo?.dcInfo is not null)
                {
                    await ReportVerificationAsync(
                        context, severity.error, Errors.Forest_TargetHostADAllreadyInstalled, actionConfig.managedHost?.objectName);
                }
            }

            // Uses the latest access-backup result in the job and prefers its resolved file paths,
            // falling back to the single backupFile when that list is null or empty.
            var accessBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();

            var backupPaths = accessBackup?.resolvedFilePaths;

            if (backupPaths?.Any() != true)
            {
                if (!string.IsNullOrEmpty(accessBackup?.backupFile))
                {
                    backupPaths = new string[] { accessBackup?.backupFile };
                }
            }

            // With no backup path at all, the restore validation is skipped and verification
            // continues with the workflow checks.
            if (backupPaths?.Any() == true)
            {
                var backupId = accessBackup.backup.id;

                var backupSet = await RequestService.TryGetAsync<ServiceManager.Schema.Contracts.Models.StorageManagement.backupSet>(GraphPath.Build(GraphPath.BackupSets, backupId));

                // Finds the target among the controllers in the backup by a case-insensitive name
                // match, and a missing match is reported instead of building the DSA name.
                var domainController = backupMetadata.GetForestFromBackup(backupSet).Domains
                    .SelectMany(d => d.Controllers)
                    .FirstOrDefault(dc => dc.Name.Equals(actionConfig.actionTarget.objectName, StringComparison.OrdinalIgnoreCase));

                if (domainController is null)
                {
                    await ReportVerificationAsync(
                        context, severity.error, Errors.Forest_ControllerNotFound, actionConfig.actionTarget.objectName);
                }
                else
                {
                    // The short computer name is the text before the first dot, so dc1.corp.local
                    // gives dc1.
                    var computerName = actionConfig.actionTarget.objectName.Split('.').FirstOrDefault();

                    // The first path is the main backup and the rest become alternates, so three
                    // paths give one primary and two alternates.
                    var validateRestoreCommand = new validateRestoreCommand
                    {
                        backupPath = backupPaths?.FirstOrDefault(),
                        alternateBackupPath = backupPaths?.Skip(1).ToArray(),
                        targetDBDirPath = actionConfig.databasePath,
                        targetLogDirPath = actionConfig.logPath,
                        targetSysvolPath = actionConfig.sYSVOLPath,
                        skipCRC32Check = true,
                        dsaDn = $"CN=NTDS Settings,{domainController.ServerDistinguishedName}",
                        computerName = computerName,
                        passphrase = accessBackup.passphrase
                    };

                    var commandResult = await ExecuteCommandAsync<agentActionResult>(context, validateRestoreCommand);

                    await ReportVerificationCommandResultAsync(context, commandResult.commandResult);
                }
            }

            // A null workflow id or an unresolved workflow skips the isolation check.
            var workflow = await recoveryWorkflowFactory.GetAsync(actionConfig?.workflowId);

            if (workflow is not null)
            {
                var recoveryWorkflowItem = await workflow.GetCurrentItemAsync(context);

                // The DNS names to probe are every workflow item's name plus the forest name and
                // every domain name; duplicates are removed when the command is built.
                var domainNames = workflow.Items.Select(a => a.Settings.name).ToList();

                domainNames.Add(workflow.Forest.Name);
                domainNames.AddRange(workflow.Forest.Domains.Select(a => a.Name));

                var controllers = workflow.Items.Select(a => a.Target.ControllerNetbiosName).ToList();

                // Isolation is checked against the client DNS addresses of the workflow's current
                // item.
                var isolationCommand = new checkIsolationCommand
                {
                    dnsServerIPAddresses = recoveryWorkflowItem.ClientDnsAddresses,
                    dnsNames = domainNames.Distinct().ToArray(),
                    netbiosNames = controllers.Distinct().ToArray()
                };

                var command = await ExecuteCommandAsync<agentActionResult>(context, isolationCommand);

                await ReportVerificationCommandResultAsync(context, command.commandResult);
            }

            // Builds the verification result from everything reported into the context during the
            // checks above.
            return context.CreateCommonVerificationResult();
        }
        catch (Exception ex)
        {
            // The exception message is recorded as an error verification, then rethrown so the
            // caller still sees the failure.
            await ReportVerificationAsync(context, severity.error, ex.Message);
            throw;
        }
    }
}
