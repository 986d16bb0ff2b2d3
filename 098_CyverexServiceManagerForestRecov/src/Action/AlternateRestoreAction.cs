/*
 * Builds and runs an agent command that restores a domain controller from backup, using results
 * that earlier actions in the same job left behind. The domain identity comes from the backup-info
 * result. The file paths and passphrase come from the last access-backup result. The site and
 * server name come from forest metadata read from the backup set. The first resolved path becomes
 * the main backup path and any others become alternates, and the base class's ExecuteCommandAsync
 * sends the command.
 */
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

public sealed class AlternateRestoreAction : AgentAction
{
    private readonly IBackupMetadata backupMetadata;

    public AlternateRestoreAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService, IBackupMetadata backupMetadata) : base(logger, agentTaskService, requestService)
    {
        this.backupMetadata = backupMetadata;
    }

    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        alternateRestoreActionConfig actionConfig = context.GetConfig<alternateRestoreActionConfig>();
        // A missing config throws here, before any job result is read or any request is made.
        EnsureArg.IsNotNull(actionConfig, nameof(actionConfig));
        Logger.Info("Starting the clean OS restore action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
        // This is null when there is no backup-info result, or when it does not carry a
        // backupInfoCommandResult. In that case the domain fields sent below are null and
        // domainGuid falls back to Guid.Empty.
        backupInfoCommandResult backupInfoResult = (context.JobContext.GetActionResult<backupInfoActionResult>() as agentActionResult)?.commandResult as backupInfoCommandResult;
        // If the job ran the access action more than once, only its most recent result is used.
        accessBackupActionResult accessBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
        string[] backupPaths = accessBackup?.resolvedFilePaths;
        // Paths are chosen in this order: resolved paths, then the access result's backupFile,
        // then the configured backupPath. For example, with no resolved paths and an empty
        // backupFile, a configured path gives a one-element array.
        if (!backupPaths?.Any() ?? true)
        {
            if (!string.IsNullOrEmpty(accessBackup?.backupFile))
            {
                backupPaths = new[] { accessBackup?.backupFile };
            }
            else if (!string.IsNullOrEmpty(actionConfig.backupPath))
            {
                backupPaths = new[] { actionConfig?.backupPath };
            }
        }

        // The backup set comes from the last access-backup result; with paths from the config
        // alone there is none, and the site and DSA name are left unset.
        string backupSetId = accessBackup?.backup?.id;
        backupSet backupSet = backupSetId == null ? null : await RequestService.TryGetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, backupSetId));
        // The controller is matched by name, ignoring case, across all domains of the forest read
        // from the backup set; no match, or no forest read, leaves it null.
        DomainController dcToRecover = backupMetadata.GetForestFromBackup(backupSet)
            ?.Domains.SelectMany(d => d.Controllers).FirstOrDefault(dc => dc.Name.Equals(actionConfig.actionTarget.objectName, StringComparison.OrdinalIgnoreCase));

        // This check runs after the backup-set lookup, so when no path is found the set request
        // has still been made.
        if (!backupPaths?.Any() ?? true)
        {
            throw new NotFoundException(Errors.Forest_BackupNotFound);
        }

        // With one path, alternateBackupPath is an empty array. dsaDn names the NTDS Settings
        // object under the controller's server DN, and the CRC32 check is always skipped.
        return
            await ExecuteCommandAsync<agentActionResult>(
                context,
                new alternateRestoreCommand
                {
                    backupPath = backupPaths.FirstOrDefault(),
                    alternateBackupPath = backupPaths.Skip(1).ToArray(),
                    dnsDomainName = backupInfoResult?.dnsDomainName,
                    dnsForestName = backupInfoResult?.dnsForestName,
                    domainGuid = backupInfoResult?.domainGuid ?? Guid.Empty,
                    domainSid = backupInfoResult?.domainSid,
                    netBiosDomainName = backupInfoResult?.netBiosDomainName,
                    siteName = dcToRecover?.SiteName,
                    dsaDn = dcToRecover != null ? $"CN=NTDS Settings,{dcToRecover.ServerDistinguishedName}" : null,
                    skipCRC32Check = true,
                    passphrase = accessBackup?.passphrase
                });
    }
}
