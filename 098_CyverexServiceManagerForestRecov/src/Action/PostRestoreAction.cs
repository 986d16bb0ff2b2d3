/*
 * Cleans up after a restore and then runs the agent's post-restore command. If the earlier
 * download step left a backup set with a location, its record is read again by object path with
 * its storage expanded. When that backup is marked temporary, the agent is asked to remove it from
 * that storage, any storage info the agent returns is written through the local storage service,
 * and the backup record is deleted. A failed removal or record deletion only produces a warning,
 * so the post-restore command still runs; any other exception is logged and rethrown.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using EnsureThat;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    public sealed class PostRestoreAction : AgentAction
    {
        /// <summary>
        /// Receives the storage info the agent reports after it removes a temporary backup.
        /// </summary>
        private readonly ILocalStorageService localStorageService;
        #region Construction

        public PostRestoreAction(
            ILog logger,
    IRequestService requestService,
    IAgentTaskService agentTaskService,
            ILocalStorageService localStorageService) : base(logger, agentTaskService, requestService)
        {
            this.localStorageService = localStorageService;
        }
        #endregion Construction
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            try
            {
                Logger.Info($"Starting the post restore action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
                // Reads the result of the earlier backup download step from the job context; a
                // missing result, set or location skips the cleanup block entirely.
                var backupResult = context.JobContext.GetActionResult<backupDownloadActionResult>();
                if (backupResult?.backupSet?.location != null)
                {
                    var sourceLocation = backupResult?.backupSet?.location;
                    var backupPath = backupResult?.backupSet?.objectPath;
                    // The record is fetched with "storage" expanded because
                    // backup.storage.location is needed for the remove command; without an object
                    // path no fetch is made and cleanup is skipped.
                    var backup =
                        backupPath != null ? await RequestService.TryGetAsync<backupSet>(backupPath, options: new[] { new ExpandOption("storage") }) : null;

                    // Only backups flagged temporary are removed; other backup sets are left in
                    // place.
                    if (backup != null && backup.isTemporary)
                    {
                        var info =
                            await DeleteBackupsAsync(context, new[] { backup.backupId }, backup.storage.location);

                        // DeleteBackupsAsync returns null when removal failed or the agent sent no
                        // storage info, and then the storage record is not updated.
                        if (info != null)
                        {
                            await localStorageService.UpdateStorageAsync(backup.storageId, info);
                        }
                        // A failure deleting the backup record is only logged, so the post-restore
                        // command below still runs.
                        try
                        {
                            await RequestService.DeleteAsync(backup.objectPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"Failed to delete local backup {backup.objectPath}", ex);
                        }
                    }

                    backup = null;
                }

                // Runs whether or not any cleanup took place, and its agent result becomes the
                // action result.
                return await ExecuteCommandAsync<agentActionResult>(
                    context,
                    new postRestoreCommand());
            }
            catch (Exception ex)
            {
                // Logged with job and action ids, then rethrown so the job sees the failure.
                Logger.Warn($"Post restore action failed. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}", ex);
                throw;
            }
        }

        /// <summary>
        /// Sends a remove-backup command for the given ids and storage path and returns the storage
        /// info from a removeBackupCommandResult if present, otherwise null. Exceptions are turned
        /// into a job warning naming the managed host and the error text, and null is returned, so
        /// the caller continues.
        /// </summary>
        private async Task<localStorageInfo> DeleteBackupsAsync(
            IJobActionContext context,
            string[] ids,
            string storageLocation)
        {
            try
            {
                var result = await ExecuteCommandAsync<agentActionResult>(
                                    context,
                                    new removeBackupCommand { backupIds = ids, backupStoragePath = storageLocation });

                if (result.commandResult is removeBackupCommandResult restoreResult)
                {
                    if (restoreResult.storage != null)
                    {
                        return restoreResult.storage;
                    }
                }
            }
            catch (Exception ex)
            {
                // The config is read only to name the managed host in the warning; a null
                // managedHost gives a null name.
                var settings = context.GetConfig<agentActionConfig>();
                await context.Messages.ReportWarningAsync(
                                       Resources.Messages.Jobs_LocalBackupDeletionFailed,
                                       settings.managedHost?.objectName,
                                       ex.Message);
            }

            return null;
        }
    }
}
