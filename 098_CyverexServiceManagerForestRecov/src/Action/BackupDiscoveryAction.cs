/*
 * Discovers backups on network and local storages as a job action and reports, for each storage,
 * how many backups were registered and deleted. ExecuteAsync loads all storages once, then syncs
 * non-temporary network storages through the network storage service. Next, for each local
 * storage, it resolves the managed host and its agent, removes backups recorded as deleted or asks
 * the host for storage info, and hands that info to the local storage service. Errors are
 * collected per storage instead of thrown, so one failing storage does not stop the rest. The
 * collected count decides between success, warning and failure.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Models;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    /// Uses Logger, RequestService and ExecuteCommandAsync from the AgentAction base; the two
    /// storage services passed in are the only extra state.
    /// </summary>
    public sealed class BackupDiscoveryAction : AgentAction
    {
        private readonly INetworkStorageService networkStorageService;
        private readonly ILocalStorageService localStorageService;

        public BackupDiscoveryAction(
            ILog logger,
            INetworkStorageService networkStorageService,
            ILocalStorageService localStorageService,
            IRequestService requestService,
            IAgentTaskService agentTaskService) : base(
            logger,
            agentTaskService,
            requestService)
        {
            this.networkStorageService = networkStorageService;
            this.localStorageService = localStorageService;
        }

        /// <summary>
        /// Network storages are processed before local ones, and each storage adds at most one
        /// entry to errors: a missing host, a missing agent, or an exception from the try block.
        /// </summary>
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            backupDiscoveryActionConfig actionConfig = context.GetConfig<backupDiscoveryActionConfig>();
            // Fails before any storage is touched when the action has no
            // backupDiscoveryActionConfig.
            EnsureArg.IsNotNull(actionConfig);

            Logger.Info("Starting the backup discovery action. " +
                $"Job: {context.JobContext.JobInstanceId} " +
                $"Action: {context.ActionId}");

            // This single list feeds both loops; networkStorages and localStorages are lazy Where
            // queries that are evaluated again against it when the result is computed.
            List<GraphObject> storages = await RequestService.SearchAllAsync(GraphPath.Storages);

            List<Exception> errors = new();
            // A storage without a type defaults to generic and so matches neither loop; temporary
            // network storages are skipped and not counted.
            IEnumerable<GraphObject> networkStorages = storages.Where(s =>
                s.Get<storageType>("type", storageType.generic) == storageType.network &&
                !s.Get<bool>("temporary"));

            foreach (GraphObject storage in networkStorages)
            {
                // Called outside the try block, so whatever it raises is not caught into errors.
                context.ThrowIfCancellationRequested();

                await context.Messages.ReportAsync(
                    Messages.Jobs_DiscoveringNetBackups, storage.Get<string>("location"));

                try
                {
                    BackupSyncResult result = await networkStorageService.SyncBackupsAsync(
                        storage.GetId(), 
                        hostId: null);

                    await ReportSyncCompletionAsync(context, result, storage);
                }
                catch (Exception e)
                {
                    Logger.Warn($"Failed to sync backups. Network storage: {storage}", e);
                    await context.Messages.ReportErrorAsync(
                        Messages.Jobs_BackupDiscoveryFailed, e.Message);
                    
                    // Recorded so the storage counts as failed; the loop carries on with the next
                    // storage.
                    errors.Add(e);
                }
            }
            
            // Unlike the network query, temporary local storages are not filtered out.
            IEnumerable<GraphObject> localStorages = storages.Where(s => 
                s.Get<storageType>("type", storageType.generic) == storageType.local);

            foreach (GraphObject storage in localStorages)
            {
                context.ThrowIfCancellationRequested();
                managedHost host = await RequestService.TryGetAsync<managedHost>(
                    GraphPath.Build(
                        GraphPath.ManagedHosts,
                        storage.Get<string>("hostId")));

                // A null host means the storage's hostId did not resolve; this is reported and
                // counted as a failure for this storage.
                if (host == null)
                {
                    await context.Messages.ReportWarningAsync(
                        Messages.Jobs_LocalStorageHostMissing, 
                        storage.GetName());

                    // The same formatted text is both shown as a warning and kept as a
                    // NotFoundException, so it also ends up in the action result's errors.
                    errors.Add(new NotFoundException(
                        string.Format(
                            Messages.Jobs_LocalStorageHostMissing,
                            storage.GetName())));

                    continue;
                }

                // The agent is read from the host's "agent" child path and only checked for
                // presence; commands are later sent to host.ToSoftLink().
                managedHost agent = await RequestService.TryGetAsync<managedHost>(
                    GraphPath.Build(host.objectPath, "agent"));

                if (agent == null)
                {
                    await context.Messages.ReportWarningAsync(
                        Errors.Forest_LocalDiscoveryNoAgent,
                        storage.GetName(),
                        host?.objectName);

                    errors.Add(new NotFoundException(
                        string.Format(
                            Errors.Forest_LocalDiscoveryNoAgent,
                            storage.GetName(),
                            host?.objectName)));

                    continue;
                }

                await context.Messages.ReportAsync(
                    Messages.Jobs_DiscoveringLocalBackups, host.GetName(), storage.Get<string>("location"));

                try
                {
                    string storagePath = storage.Get<string>("path");
                    // Selects deleted-item records of backup sets that belong to this storage and
                    // are of local storage type; the id is inlined between single quotes.
                    string storageIdFilter = "nestedType eq 'cyverex.graph.backupSet'" +
                        $" and storageId eq '{storage.GetId()}'" +
                        $" and storageType eq '{storageType.local}'";

                    List<GraphObject> deletedBackups = await RequestService.SearchAllAsync(
                        GraphPath.DeletedItems,
                        options: new[] { new FilterOption(storageIdFilter) });

                    localStorageInfo storageInfo;

                    // When deleted records exist, the storage info returned by the removal command
                    // stands in for a separate info query.
                    if (deletedBackups.Any())
                    {
                        string[] deletedBackupIds = deletedBackups
                            .Select(a => a.Get<string>("backupId"))
                            .ToArray();

                        storageInfo = await DeleteBackupsAsync(context, deletedBackupIds, storagePath, host);

                        // The deleted-item records are removed only when the host returned storage
                        // info, so otherwise the same records are found again by the next
                        // discovery.
                        if (storageInfo != null)
                        {
                            string[] deletedItemIds = deletedBackups
                                .Select(a => a.GetId())
                                .ToArray();

                            await RequestService.BatchDeleteAsync(GraphPath.DeletedItems, deletedItemIds);
                        }
                    }
                    else
                    {
                        storageInfo = await GetStorageInfoAsync(
                            context, 
                            storagePath, 
                            host);
                    }

                    // Stays null when no storage info was obtained; the sync is then skipped and
                    // the storage is reported with 0 registered and 0 deleted.
                    BackupSyncResult getBackupResult = null;

                    if (storageInfo != null)
                    {
                        getBackupResult = await localStorageService.SyncBackupsAsync(storage.GetId(), storageInfo);
                    }

                    await ReportSyncCompletionAsync(context, getBackupResult, storage);
                }
                catch (Exception e)
                {
                    Logger.Warn($"Failed to sync backups. Local storage: {storage}", e);
                    await context.Messages.ReportErrorAsync(
                        Messages.Jobs_BackupDiscoveryFailed, e.Message);

                    errors.Add(e);
                }
            }

            executionResult executionResult = executionResult.success;

            if (errors.Any())
            {
                // Example: with 2 network and 3 local storages, 5 errors give failure and 1 to 4
                // give warning; generic-typed and temporary network storages are not in this
                // count.
                executionResult = errors.Count ==
                    (localStorages.Count() + networkStorages.Count()) ?
                    executionResult.failure : executionResult.warning;
            }

            // Errors are deduplicated by message, so two storages failing with the same text yield
            // a single execution error.
            return new commonActionResult
            {
                id = context.ActionId,
                name = actionConfig.name,
                idleRun = false,
                executionResult = executionResult,
                errors = errors
                    .DistinctBy(a => a.Message)
                    .Select(a => a.ToExecutionError())
                    .ToArray()
            };
        }

        /// <summary>
        /// A null sync result is reported as 0 registered and 0 deleted rather than skipped.
        /// </summary>
        private async Task ReportSyncCompletionAsync(
            IJobActionContext context,
            BackupSyncResult syncResult,
            GraphObject storage)
        {
            if (syncResult != null)
            {
                await context.Messages.ReportAsync(
                     Messages.StorageMgmt_BackupsSyncReport,
                     storage.GetName(),
                     syncResult.Registered.Count(),
                     syncResult.Deleted.Count());
            }
            else
            {
                await context.Messages.ReportAsync(
                     Messages.StorageMgmt_BackupsSyncReport,
                     storage.GetName(),
                     0,
                     0);
            }
        }

        /// <summary>
        /// Sends removeBackupCommand with the backup ids and storage path to the host and returns
        /// the storage info from its result. Exceptions are logged and rethrown, so the caller's
        /// catch records this storage as failed.
        /// </summary>
        private async Task<localStorageInfo> DeleteBackupsAsync(
            IJobActionContext context,
            string[] ids,
            string storageLocation,
            managedHost host)
        {
            try
            {
                await context.Messages.ReportAsync(
                    Messages.Jobs_DeletingLocalBackups,
                    ids.Length,
                    host.name);

                // The as cast yields null when the command result is of another type, which leads
                // to the null return below.
                var agentResult = (await ExecuteCommandAsync<agentActionResult>(
                        context,
                        startTimeout: null,
                        executionTimeout: null,
                        host.ToSoftLink(),
                        new removeBackupCommand
                        {
                            backupIds = ids,
                            backupStoragePath = storageLocation
                        })).commandResult as removeBackupCommandResult;

                if (agentResult?.storage != null)
                {
                    return agentResult.storage;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to delete local backups. " +
                    $"Host: {host.name} Location: {storageLocation}", e);

                throw;
            }

            return null;
        }

        /// <summary>
        /// Sends storageInfoCommand to the host. Unlike DeleteBackupsAsync it swallows exceptions,
        /// reporting a warning and returning null, so such a failure is not added to the action's
        /// errors.
        /// </summary>
        private async Task<localStorageInfo> GetStorageInfoAsync(
            IJobActionContext context,
            string storageLocation,
            managedHost host)
        {
            try
            {
                var agentResult = (await ExecuteCommandAsync<agentActionResult>(
                        context,
                        startTimeout: null,
                        executionTimeout: null,
                        host.ToSoftLink(),
                        new storageInfoCommand
                        {
                            backupStoragePath = storageLocation
                        })).commandResult as storageInfoCommandResult;

                if (agentResult?.storage != null)
                {
                    return agentResult.storage;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to get local storage info. " +
                    $"Host: {host.name} Location: {storageLocation}", e);

                await context.Messages.ReportWarningAsync(
                    Messages.Jobs_GetLocalStorageFailed,
                    host?.objectName,
                    storageLocation,
                    e.Message);
            }

            return null;
        }
    }
}
