/*
 * Copies a backup set from its storage to a local storage on a managed host, then registers the
 * copy so that later actions in the job work from it. ExecuteAsync works out which backup to use
 * and gets read-only credentials for its storage. It then prepares and links the host's local
 * storage and clears old temporary backups there. Finally it has the agent run a copy command.
 * CopyBackupAsync registers the agent's result through a graph action and writes it back into the
 * job's latest access-backup result. VerifyAsync runs the same path and turns any errors into
 * verification messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action;

/// <summary>
/// Agent action whose agent commands go through the base class's ExecuteCommandAsync; it keeps its
/// own references to the services it uses directly.
/// </summary>
public sealed class BackupDownloadAction : AgentAction
{
    #region Properties and Fields

    private readonly IRequestService requestService;

    private readonly IBackupSetService backupSetService;

    private readonly IReplicationService replicationService;

    private readonly INamedLocker namedLocker;

    private readonly ILog logger;

    private readonly IBackupStorageService backupStorageService;

    private readonly ILocalStorageService localStorageService;

    private readonly ICloudDeploymentService cloudDeploymentService;

    private readonly ICompressionService compressionService;

    private readonly IJsonSerializer jsonSerializer;

    #endregion

    /// <summary>
    /// Only the logger, agent task service and request service go to the base class; every other
    /// dependency is stored here and used by the private helpers.
    /// </summary>
    public BackupDownloadAction(log4net.ILog logger, IAgentTaskService agentTaskService, IBackupSetService backupSetService, IReplicationService replicationService, IRequestService requestService, INamedLocker namedLocker, IBackupStorageService backupStorageService, ILocalStorageService localStorageService, ICloudDeploymentService cloudDeploymentService, ICompressionService compressionService, IJsonSerializer jsonSerializer)
        : base(logger, agentTaskService, requestService)
    {
        this.requestService = requestService;
        this.backupSetService = backupSetService;
        this.replicationService = replicationService;
        this.namedLocker = namedLocker;
        this.logger = logger;
        this.backupStorageService = backupStorageService;
        this.localStorageService = localStorageService;
        this.cloudDeploymentService = cloudDeploymentService;
        this.compressionService = compressionService;
        this.jsonSerializer = jsonSerializer;
    }

    /// <summary>
    /// Picks the backup in three steps, and each later step wins: the configured backup set id,
    /// then the replication target whose sourceBackupId matches it, then the backup of the job's
    /// access-backup result. For example, config "A" with a replication location A→B gives "B", but
    /// an access-backup result naming "C" makes it "C". It fetches that backup with its storage,
    /// prepares the local target, and finally calls CopyBackupAsync.
    /// </summary>
    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<backupDownloadActionConfig>();
        EnsureThat.EnsureArg.IsNotNull(actionConfig);
        Logger.Info($"Starting the backup download action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
        string backupId = actionConfig.backupSet?.id;
        // A missing configured id stops the action before any graph or agent call is made.
        if (string.IsNullOrEmpty(backupId))
        {
            throw new NotFoundException(Errors.Forest_BackupNotFound);
        }
        var replicationResult = context.JobContext.GetActionResult<backupReplicationActionResult>();
        if (replicationResult?.locations?.Any() == true)
        {
            // Only the first location whose source id matches is used, even if more than one
            // matches.
            var location = replicationResult.locations.FirstOrDefault(a => a.sourceBackupId.IsIdEqual(backupId));
            if (location != null)
            {
                Logger.Info($"Accessing replicated backup {location.targetBackupId}. Source backup ID: {location}");
                backupId = location.targetBackupId;
            }
        }
        var accessBackupResult = context.JobContext.GetActionResult<accessBackupActionResult>();
        if (accessBackupResult != null && accessBackupResult.backup != null)
        {
            backupId = accessBackupResult.backup.id;
        }
        // The storage is expanded so that backupSet.storage is filled in for the credential lookup
        // below; request errors are thrown rather than returned as null.
        var backupSet = await RequestService
            .TryGetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, backupId), null, new QueryOption[] { new ExpandOption("storage") }, ExecutionFlow.ThrowOnError);
        if (backupSet == null || backupSet.location == null)
        {
            throw new NotFoundException(Errors.Forest_BackupNotFound);
        }
        if (backupSet?.storage == null)
        {
            throw new NotFoundException(Errors.Forest_BackupStorageNotFound);
        }
        // Paths the access-backup action already resolved become alternate paths on the source
        // location.
        var sourceLocation = await GetLocationAsync(backupSet.storage, actionConfig.managedHost, backupSet.location, accessBackupResult?.resolvedFilePaths);
        var jobId = context.JobContext.TargetObject.Get<string>("jobId");
        // Where the local path comes from, in order: the job's target object, then the recovery
        // plan's localBackupPath property, then ForestJobsService.DEFAULT_LOCAL_BACKUP_PATH when
        // that property is empty.
        var localBackupPath = context.JobContext.TargetObject.Get<string>("localBackupPath");
        if (string.IsNullOrEmpty(localBackupPath))
        {
            string recoveryJobPath = GraphPath.Build(GraphPath.RecoveryPlans, jobId);
            var jobLocalBackupPath = await requestService.GetPropertyAsync<string>(recoveryJobPath, "localBackupPath");
            localBackupPath = jobLocalBackupPath.IsEmpty() ? ForestJobsService.DEFAULT_LOCAL_BACKUP_PATH : jobLocalBackupPath;
        }
        var localStore = await backupStorageService.CreateLocalStorageAsync(localBackupPath, actionConfig.managedHost.id, actionConfig.managedHost.objectName, true);
        if (localStore == null)
        {
            throw new NotFoundException(Errors.Forest_BackupStorageNotFound);
        }
        // When the agent reports storage info, the stored record is updated and the agent's
        // reported location replaces the local path, so the target path below is built from it; a
        // null result keeps the path as it was.
        var localStorageInfo = await GetStorageInfoAsync(localBackupPath, context);
        if (localStorageInfo is not null)
        {
            await localStorageService.UpdateStorageAsync(localStore.id, localStorageInfo);
            localBackupPath = localStorageInfo.location;
        }

        // Runs before the new storage is linked, so that only temporary storages at other paths
        // are unlinked from this job.
        await UnlinkTempLocalStorages(localBackupPath, actionConfig.managedHost.id, actionConfig.managedHost.objectName, context.JobContext.JobId);

        // Keeps the source's parent folder and file name under the local path. For example, a
        // local path D:\Backups and source path …\Host1\B1 give D:\Backups\Host1\B1.
        var targetLocation = new backupLocation()
        {
            storageId = localStore.id,
            storageClientType = storageClientType.Smb,
            path = Path.Combine(localBackupPath, Path.GetFileName(Path.GetDirectoryName(sourceLocation.path)), Path.GetFileName(sourceLocation.path)),
        };

        // Must run after targetLocation is built, because the backup matching its storage id and
        // file name is the one that is kept.
        await DeleteHostTempBackups(actionConfig.managedHost.id, targetLocation, context);

        await backupStorageService.LinkLocalStorageAsync(localStore, context.JobContext.JobId);

        var result = await CopyBackupAsync(context, sourceLocation, targetLocation, actionConfig);
        return result;
    }

    /// <summary>
    /// Unlinks from the job each temporary local storage of the host whose location differs from
    /// localBackupPath, comparing case-insensitively; a null list does nothing.
    /// </summary>
    private async Task UnlinkTempLocalStorages(string localBackupPath, string hostId, string hostName, string jobId)
    {
        var localStorages = await backupStorageService.GetLocalStoragesAsync(path: null, hostId: hostId, hostName: hostName, isTemp: true);
        if (localStorages != null)
        {
            foreach (var localStore in localStorages.Where(a => !a.location.Equals(localBackupPath, StringComparison.OrdinalIgnoreCase)))
            {
                await backupStorageService.UnlinkLocalStorageAsync(localStore, jobId);
            }
        }
    }

    /// <summary>
    /// Finds the host's enabled, temporary, local storages and every backup set record on them. It
    /// deletes all of them except a backup that is on the target storage and has the target file
    /// name. For example, with target storage S1 and file B1, a backup named B1 on S2 is deleted,
    /// and so is a backup named B2 on S1.
    /// </summary>
    private async Task DeleteHostTempBackups(string hostId, backupLocation targetLocation, IJobActionContext context)
    {
        var filter = $"{nameof(localFileStorage.hostId)} eq '{hostId}' and {nameof(localFileStorage.type)} eq '{storageType.local}' and {nameof(localFileStorage.disabled)} eq false and {nameof(localFileStorage.temporary)} eq true";
        var localStorages = await RequestService.SearchAllAsync(GraphPath.Storages, null, new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.ThrowOnError);
        if (!localStorages.Any())
        {
            return;
        }

        var targetBackupFileName = Path.GetFileName(targetLocation.path);
        // The filter ORs one storageId clause per storage, so a single search returns the backups
        // of all of them.
        var backupFilter = string.Join(" or ", localStorages.Select(a => $"storageId eq '{a.GetId()}'"));
        var allBackups = await RequestService.SearchAllAsync(GraphPath.BackupSets, null, new QueryOption[] { new FilterOption(backupFilter) }, ExecutionFlow.ThrowOnError);
        var deletedBackups = allBackups
            .Where(backup =>
            {
                var location = backup.Get<string>(nameof(backupSet.location));
                var backupFileName = !string.IsNullOrEmpty(location) ? Path.GetFileName(location) : "";
                return targetLocation.storageId != backup.Get<string>(nameof(backupSet.storageId)) || !targetBackupFileName.Equals(backupFileName, StringComparison.OrdinalIgnoreCase);
            })
            .ToArray();
        // Deletion runs once per storage, because the agent command takes one storage path.
        var deletedBackupStorageGroups = deletedBackups.GroupBy(a => a.Get<string>(nameof(backupSet.storageId)));
        foreach (var deletedBackupsGroup in deletedBackupStorageGroups)
        {
            // The agent command gets the backups' backupId values, while the batch delete below
            // uses the graph object ids.
            var backupId = deletedBackupsGroup.Select(a => a.Get<string>(nameof(backupSet.backupId))).ToArray();
            var storageLocation = deletedBackupsGroup.Select(a => a.Get<string>(nameof(backupSet.location))).FirstOrDefault();
            // Uses the folder of the group's first backup location, or the storage's own location
            // when that backup has no location.
            var storageLocalLocation = !string.IsNullOrEmpty(storageLocation)
                ? Path.GetDirectoryName(storageLocation)
                : localStorages.Where(s => s.GetId() == deletedBackupsGroup.Key).Select(s => s.Get<string>(nameof(localFileStorage.location))).FirstOrDefault();
            if (backupId.Any())
            {
                var resultBackupStorage = await DeleteBackupsAsync(backupId, storageLocalLocation, context);
                // Graph records are deleted only when the agent reports storage info back. After a
                // failed or empty agent result the records stay, so a later run can try again.
                if (resultBackupStorage != null)
                {
                    var ids = deletedBackupsGroup.Select(a => a.GetId()).ToArray();
                    await RequestService.BatchDeleteAsync(GraphPath.BackupSets, ids, ExecutionFlow.ThrowOnError);
                }
            }
        }
    }

    /// <summary>
    /// Asks the agent to remove the given backups from the storage path. Any exception becomes a
    /// job warning, so a failure never ends the action. Null means failure or no storage info, and
    /// the caller uses it to skip deleting the records.
    /// </summary>
    private async Task<localStorageInfo> DeleteBackupsAsync(string[] ids, string storageLocation, IJobActionContext context)
    {
        try
        {
            var cmdResult = (await ExecuteCommandAsync<agentActionResult>(context, new removeBackupCommand()
            {
                backupIds = ids,
                backupStoragePath = storageLocation,
            }))
            .commandResult as removeBackupCommandResult;
            if (cmdResult != null && cmdResult.storage != null)
            {
                return cmdResult.storage;
            }
        }
        catch (Exception storageEx)
        {
            var config = context.GetConfig<agentActionConfig>();
            await context.Messages.ReportWarningAsync(Messages.Jobs_LocalBackupDeletionFailed, config.managedHost?.objectName, storageEx.Message);
        }

        return null;
    }

    /// <summary>
    /// Asks the agent for information about the storage at the given path. Failures are reported as
    /// warnings and return null, like DeleteBackupsAsync.
    /// </summary>
    private async Task<localStorageInfo> GetStorageInfoAsync(string storageLocation, IJobActionContext context)
    {
        try
        {
            var cmdResult = (await ExecuteCommandAsync<agentActionResult>(context, new storageInfoCommand()
            {
                backupStoragePath = storageLocation,
            }))
            .commandResult as storageInfoCommandResult;
            if (cmdResult != null && cmdResult.storage != null)
            {
                return cmdResult.storage;
            }
        }
        catch (Exception storageEx)
        {
            var config = context.GetConfig<agentActionConfig>();
            await context.Messages.ReportWarningAsync(Messages.Jobs_GetLocalStorageFailed, config.managedHost?.objectName, storageLocation, storageEx.Message);
        }

        return null;
    }

    /// <summary>
    /// Logs a copy event and has the agent copy the source to the target. When the agent returns a
    /// backup set, or only compressed metadata, the copy is registered and a download result is
    /// built. Any other command result is returned as the agent gave it.
    /// </summary>
    private async Task<actionResult> CopyBackupAsync(IJobActionContext context, backupLocation sourceLocation, backupLocation targetLocation, agentActionConfig actionConfig)
    {
        try
        {
            await context.Messages.LogEventAsync(actionConfig.managedHost, null, EventLogId.CopyBackupFile, MessageParams.Build("Source", sourceLocation.path, "Destination", targetLocation.path), null, Path.GetFileName(sourceLocation.path));
            var cmdResult = await ExecuteCommandAsync<agentActionResult>(context, new backupCopyCommand()
            {
                sourceLocation = sourceLocation,
                targetLocation = targetLocation,
            });
            var commandResult = cmdResult.commandResult;
            if (commandResult is backupCopyCommandResult copyCmdResult && (copyCmdResult.backupSet != null || copyCmdResult.compressedMetadata != null))
            {
                // When only compressed metadata arrives, it is decompressed and deserialized into
                // the backup set metadata; when both are present, the backupSet field is used.
                if (copyCmdResult.compressedMetadata != null && copyCmdResult.backupSet == null)
                {
                    var jsonStream = await compressionService.DecompressAsync(copyCmdResult.compressedMetadata);
                    copyCmdResult.backupSet = jsonSerializer.Deserialize<backupSetMetadata>(jsonStream);
                }

                // The agent's reported location replaces the planned target path before
                // registration, so the registered record points where the file really landed.
                targetLocation.path = copyCmdResult.backupSet.location;
                copyCmdResult.backupSet.agentId = actionConfig.managedHost.id;
                var backupSet = await RegisterBackupCopyAsync(copyCmdResult.backupSet, targetLocation, actionConfig);
                // Only the most recent access-backup result is changed, and it is changed in
                // place, so later actions reading it get the local copy's file, backup link,
                // storage and path.
                var lastResult = context.JobContext.GetActionResults<accessBackupActionResult>().LastOrDefault();
                if (lastResult != null)
                {
                    lastResult.backupFile = backupSet.location;
                    lastResult.backup = backupSet?.ToSoftLink();
                    lastResult.storageId = targetLocation.storageId;
                    lastResult.resolvedFilePaths = new[] { backupSet.location };
                }
                // Metadata is cleared from the returned backup set after registration, so the
                // action result carries the backup without it.
                backupSet.metadata = null;
                backupSet.compressedMetadata = null;
                return CreateResult(context, backupSet);
            }
            return cmdResult;
        }
        catch (Exception ex)
        {
            return new agentActionResult()
            {
                id = context.ActionId,
                idleRun = false,
                errors = ex.ToExecutionErrors(),
                commandResult = null,
                executionResult = executionResult.failure,
            };
        }
    }

    /// <summary>
    /// Registers the copied backup by calling the storage's registerBackup graph action with the
    /// metadata and host id. A missing storage is only logged, and registration is still attempted.
    /// </summary>
    private async Task<backupSet> RegisterBackupCopyAsync(backupSetMetadata backupMeta, backupLocation location, agentActionConfig actionConfig)
    {
        var storage = await RequestService.TryGetAsync(GraphPath.Build(GraphPath.Storages, location.storageId));
        if (storage == null)
        {
            Logger.Warn($"Storage {location.storageId} is missing");
        }
        var data = new Dictionary<string, object>()
        {
            { "metadata", backupMeta },
            { "hostId", actionConfig?.managedHost?.id }
        };
        // The as cast gives null when the action's response is not a backupSet.
        return await RequestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Storages, location.storageId, "cyverex.graph.registerBackup"), data) as backupSet;
    }

    /// <summary>
    /// Verification runs the full download. Each distinct error message in the result is reported
    /// once as an error-level verification item. A thrown exception is reported and then rethrown.
    /// </summary>
    public override async Task<actionResult> VerifyAsync(IJobActionContext context)
    {
        var actionConfig = context.GetConfig<backupDownloadActionConfig>();
        try
        {
            var result = await ExecuteAsync(context);
            if (result.errors?.Any() == true)
            {
                foreach (var item in result.errors.DistinctBy(a => a.message))
                {
                    await context.ReportVerificationtAsync(item.message, severity.error, actionConfig?.actionTarget);
                }
            }
            return result;
        }
        catch (Exception e)
        {
            await context.ReportVerificationtAsync(e.Message, severity.error, actionConfig?.actionTarget);
            throw;
        }
    }

    /// <summary>
    /// Builds a successful download result; idleRun is set to true whenever a backup set is passed
    /// in.
    /// </summary>
    private actionResult CreateResult(IJobActionContext context, backupSet backupSet)
    {
        return new backupDownloadActionResult()
        {
            id = context.ActionId,
            name = context.ActionRecord.name,
            idleRun = backupSet != null,
            executionResult = executionResult.success,
            errors = null,
            backupSet = backupSet,
        };
    }

    /// <summary>
    /// Builds the source location from the storage's graph action getStorageCrendentials, requested
    /// as read-only on behalf of the host. A null storage or an empty credential response throws
    /// NotFoundException.
    /// </summary>
    private async Task<backupLocation> GetLocationAsync(GraphObject storage, softLink host, string filePath, string[] alternatePath)
    {
        if (storage == null)
        {
            throw new NotFoundException();
        }

        logger.Info($"Accessing storage {storage}");

        string actionPath = GraphPath.Build(storage.GetObjectPath(), "cyverex.graph.getStorageCrendentials");
        var body = new Dictionary<string, object>()
        {
           { "inititatorId", host?.id },
           { "inititatorType", host?.objectName ?? host?.id },
           { "readOnly", true },
        };
        var result = await RequestService.ExecuteActionAsync(actionPath, body, ExecutionFlow.ThrowOnError) as storageCredentials;
        if (result == null)
        {
            throw new NotFoundException();
        }

        return new backupLocation
        {
            storageId = storage.GetId(),
            path = filePath,
            alternatePath = alternatePath,
            account = result.account,
            key = result.key,
            useRestApi = storage.Get<bool>("useWebApi"),
            storageClientType = cloudDeploymentService.GetStorageClientType(storage.ToDerivedType<networkStorage>())
        };
    }

    /// <summary>
    /// In verification mode the action is skipped once this config is already verified; it runs in
    /// every other case.
    /// </summary>
    public override Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
    {
        if (context.Verification && context.IsActionVerified<backupDownloadActionConfig>())
        {
            logger.Info($"Action {context.Name} is already verified");
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }
}
