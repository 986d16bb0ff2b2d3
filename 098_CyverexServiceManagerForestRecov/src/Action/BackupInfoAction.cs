/*
 * Checks and reads a backup through the managed host's agent as one action of a recovery job.
 * VerifyAsync chooses backup file paths from earlier job action results, loads the backup set
 * record, compares the host's OS version with the backup's, and then runs a backup info command,
 * reporting any problems as warnings or errors. ExecuteAsync chooses paths only from the latest
 * access-backup result and runs the same command. Both methods ask IsIntegrityEnabledAsync whether
 * the recovery job wants a CRC32 check. Both send the first path as the primary backup path and
 * any further paths as alternates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class BackupInfoAction : AgentAction
    {
        /// <summary>
        /// The request service goes to the base class and is also kept here for the backup set and
        /// recovery job lookups.
        /// </summary>
        public BackupInfoAction(ILog logger, IRequestService requestService, IAgentTaskService agentTaskService)
            : base(logger, agentTaskService, requestService)
        {
            this.requestService = requestService;
        }
        public override async Task<actionResult> VerifyAsync(IJobActionContext context)
        {
            var agentConfig = context.GetConfig<backupInfoActionConfig>();
            Logger.Info("Starting the backup info verification action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            try
            {
                string[] backupPaths = Array.Empty<string>();
                var accessBackup = context.JobContext.GetActionResult<accessBackupActionResult>();
                var backupDownload = context.JobContext.GetActionResult<backupDownloadActionResult>();
                // A download result with a location takes priority. Otherwise the access-backup
                // resolved paths are used, and if there are none, its single backupFile is used.
                if (backupDownload is not null && backupDownload.backupSet?.location is not null)
                {
                    backupPaths = new string[] { backupDownload?.backupSet?.location };
                } else
                {
                    backupPaths = accessBackup?.resolvedFilePaths;
                    if (backupPaths is null || !backupPaths.Any())
                    {
                        if (!string.IsNullOrEmpty(accessBackup?.backupFile))
                        {
                            backupPaths = new string[] { accessBackup?.backupFile };
                        }
                    }
                }
                // Verification needs both the backup's object path and at least one file path. The
                // NotFoundException is caught below, reported as a warning and rethrown.
                if (accessBackup?.backup?.objectPath is null || backupPaths is null || !backupPaths.Any())
                {
                    throw new NotFoundException(Errors.Forest_BackupNotFound);
                }               
                backupSet backupSet = await requestService.TryGetAsync<backupSet>(accessBackup.backup.objectPath, null);
                if (string.IsNullOrEmpty(backupSet?.location))
                {
                    throw new NotFoundException(Errors.Forest_BackupNotFound);
                }                
                // Missing host info only produces a warning. The version check below is then
                // skipped, because TryParse fails on a null string.
                var agentResult = await ExecuteCommandAsync<agentActionResult>(context, new hostInfoCommand());
                hostInfoCommandResult hostInfoResult = agentResult?.commandResult as hostInfoCommandResult;
                if (hostInfoResult?.hostInfo is null)
                {
                    await ReportVerificationAsync(context, severity.warning, Errors.Forest_NoHostInfo);
                }
                Version hostOsVersion;

                // An error is reported only when both versions parse and IsIncompatibleVersions
                // returns true. Verification still goes on to run the backup info command.
                if (Version.TryParse(hostInfoResult?.hostInfo?.osVersion, out hostOsVersion) &&
                    Version.TryParse(backupSet.osVersion, out var backupOsVersion) &&
                    IsIncompatibleVersions(backupOsVersion, hostOsVersion))
                {
                    await ReportVerificationAsync(context, severity.error, Errors.Forest_WrongBackupVersion, agentConfig.managedHost?.objectName, hostOsVersion, backupOsVersion);
                }                
                // The passphrase is sent only when the backup set is marked encrypted.
                var agentCommand = new backupInfoCommand
                {
                    backupPath = backupPaths?.FirstOrDefault(),
                    alternateBackupPath = backupPaths?.Skip(1).ToArray(),
                    skipCRC32Check = !await IsIntegrityEnabledAsync(context),
                    passphrase = backupSet?.isEncrypted == true ? accessBackup.passphrase : default
                };
                backupInfoActionResult actionResult = await ExecuteCommandAsync<backupInfoActionResult>(context, agentCommand);
                 await ReportVerificationCommandResultAsync(context, actionResult.commandResult);
                return context.UpdateVerifyExecutionResult(actionResult);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including the not-found cases, is reported as a
                // warning carrying the exception message and then rethrown to the caller.
                await ReportVerificationAsync(context, severity.warning, ex.Message);
                throw;
            }
        }

        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            var actionConfig = context.GetConfig<backupInfoActionConfig>();
            Logger.Info("Starting the backup info action. Job: " + context.JobContext.JobInstanceId + " Action: " + context.ActionId);
            // Takes the last of the access-backup results. A download result is not considered
            // here, unlike in VerifyAsync.
            var accessBackup = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
            var backupPaths = accessBackup?.resolvedFilePaths;
            if (backupPaths is null || !backupPaths.Any())
            {
                if (!string.IsNullOrEmpty(accessBackup?.backupFile))
                {
                    backupPaths = new string[] { accessBackup?.backupFile };
                }
            }
            // Unlike VerifyAsync, this passes the passphrase whatever the backup's encryption
            // state.
            backupInfoCommand agentCommand = new backupInfoCommand
            {
                backupPath = backupPaths?.FirstOrDefault(),
                alternateBackupPath = backupPaths?.Skip(1).ToArray(),
                skipCRC32Check = !await IsIntegrityEnabledAsync(context),
                passphrase = accessBackup.passphrase
            };

            // There is no path when the resolved paths are empty and backupFile is null or empty.
            if (agentCommand.backupPath == null)
            {
                throw new NotFoundException(Errors.Forest_BackupNotFound);
            }

            backupInfoActionResult actionResult = await ExecuteCommandAsync<backupInfoActionResult>(context, agentCommand);
            // A failed execution is only rejected when it gives no host name. If a host name is
            // present, the result is logged and returned with its failed status.
            if (actionResult.executionResult != executionResult.success)
            {
                backupInfoCommandResult backupInfo = actionResult.commandResult as backupInfoCommandResult;
                if (backupInfo is null || string.IsNullOrEmpty(backupInfo.hostName))
                {
                    throw new NotFoundException(Errors.Forest_BackupInfoFailed);
                }
                Logger.Debug($"backupInfoCommandResult: {backupInfo}");
                Logger.Debug($"backupInfoCommandResult.defaultPartition: {backupInfo.defaultPartition}");
            }

            return actionResult;
        }
        private readonly IRequestService requestService;
        /// <summary>
        /// Returns true when either version is null. It also returns true when a host of major 10
        /// with build above 20000 meets a backup of major 10 or lower with build below 20000, so
        /// host 10.0.20348 with backup 10.0.17763 gives true. Otherwise it returns true only when
        /// the backup version is greater than the host version, so host 10.0.17763 with backup
        /// 10.0.20348 gives true, while equal versions give false.
        /// </summary>
        public static bool IsIncompatibleVersions(Version backupOsVersion, Version hostOsVersion)
                        {

            if (backupOsVersion != null && hostOsVersion != null)
            {
                if (hostOsVersion.Major == 10 && hostOsVersion.Build > 20000 && backupOsVersion.Major <= 10 && backupOsVersion.Build < 20000)
                {
                    return true;
                }
                return  backupOsVersion > hostOsVersion;
            }
            return true;
        }
        private async Task<bool> IsIntegrityEnabledAsync(IJobActionContext context)
        {
            // Looks up the recovery job by the target's jobId and asks only for its
            // backupIntegrityCheck field. If the job is not found, this returns false, so the
            // command skips the CRC32 check.
            var jobId = context.JobContext.TargetObject.Get<string>("jobId");
            var graphPath = GraphPath.Build(GraphPath.RecoveryPlans, jobId, "cyverex.graph.activeDirectoryRecoveryJob");
            var adJob = await requestService.TryGetAsync<activeDirectoryRecoveryJob>(graphPath, new[] { "backupIntegrityCheck" });
            return adJob != null && adJob.backupIntegrityCheck;
        }
    }
}
