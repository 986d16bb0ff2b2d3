/*
 * Copies selected backup sets to one local file storage as a job action and reports where each
 * copy landed. SafeExecuteAsync looks up the configured backups and the first target storage, then
 * replicates each backup set one after another through the replication service. Each success is
 * recorded as a location pair of source and target backup. Each failure becomes an error without
 * stopping the loop. CreateResult turns both lists into the action result. VerifyAsync runs the
 * action and reports every distinct error message to the verification context.
 */
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Actions;

public sealed class BackupReplicationAction : JobActionBase<backupReplicationActionConfig>
{
    readonly IRequestService requestService;
    readonly IBackupSetService backupSetService;
    readonly IReplicationService replicationService;
    readonly INamedLocker namedLocker;

    public BackupReplicationAction(
        ILog logger,
        IBackupSetService backupSetService,
        IReplicationService replicationService,
        IRequestService requestService,
        INamedLocker namedLocker)
        : base(logger)
    {
        this.requestService = requestService;
        this.backupSetService = backupSetService;
        this.replicationService = replicationService;
        this.namedLocker = namedLocker;
    }

    protected override async Task<actionResult> SafeExecuteAsync(backupReplicationActionConfig actionConfig, IJobActionContext context)
    {
        var sourceStorageIds = actionConfig.sourceStorages.Select(x => x.objectPath).ToArray();
        // Lookups run concurrently, and ids that resolve to nothing are dropped, so a missing
        // backup is silently skipped rather than reported.
        var backupSets = (await Task.WhenAll(actionConfig.sourceBackups.Select(x =>
                requestService.TryGetAsync<backupSet>(x.objectPath))))
            .Where(x => x != null);

        // Only the first target storage is used, and First throws if the list is empty.
        var destinationStorages = await
            requestService.TryGetAsync<fileStorage>(actionConfig.targetStorages.First().objectPath);

        // A missing or non-local destination ends the run with a failure result and no locations,
        // before anything is copied.
        if (destinationStorages is not { type: storageType.local })
           return CreateResult(context, null, new executionError
           {
               message = "Destination storage was not found or has unsupported type"
           });

        var copiedBackupLocations = new List<replicatedBackupLocation>();
        var exceptions = new List<executionError>();
        // Backup sets whose storageId matches any listed source storage are skipped, so they are
        // never replicated or counted.
        foreach (var backupSet in backupSets.Where(az => !sourceStorageIds.Any(ss => ss.IsIdEqual(az.storageId))))
        {
            // A failed copy is kept as an error and the next backup set is still replicated.
            try
            {
                var copy = await replicationService.ReplicateBackupAsync(backupSet.id, destinationStorages.id, default);
                copiedBackupLocations.Add(new replicatedBackupLocation
                {
                    storageId = copy.storageId,
                    path = copy.location,
                    sourceBackupId = backupSet.id,
                    targetBackupId = copy.id
                });
            }
            catch (Exception ex)
            {
                exceptions.Add(new executionError { message = ex.Message });
            }
        }

        // Errors with the same message are merged, and the rest are joined with a trailing newline
        // each, so "disk full" twice and "access denied" once give "disk full\naccess denied\n".
        // Successful copies are still returned alongside the failure.
        return exceptions.Count > 0
            ? CreateResult(context, copiedBackupLocations, new executionError
            {
                message = exceptions.DistinctBy(b => b.message)
                    .Aggregate(string.Empty, (current, msg) => current + msg.message + Environment.NewLine)
            })
            : CreateResult(context, copiedBackupLocations, null);
    }

    public override async Task<actionResult> VerifyAsync(IJobActionContext context)
    {
        var config = context.GetConfig<backupReplicationActionConfig>();
        try
        {
            // Verification performs the real replication, so it has the same side effects as a
            // normal run.
            var result = await ExecuteAsync(context);
            if (result.errors != null && result.errors.Any())
            {
	            foreach (var error in result.errors.DistinctBy(b => b.message))
		            await context.ReportVerificationtAsync(error.message, Cyverex.ServiceManager.Schema.Contracts.severity.error, config?.actionTarget);
            }

            return result;
        }
        catch (Exception ex)
        {
            await context.ReportVerificationtAsync(ex.Message, Cyverex.ServiceManager.Schema.Contracts.severity.error, config?.actionTarget);
            // The error is reported first and then rethrown, so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>
    /// idleRun is true when locations is null or empty, so a run that copied nothing counts as idle
    /// even when it failed.
    /// </summary>
    actionResult CreateResult(IJobActionContext context, IEnumerable<replicatedBackupLocation> locations, executionError execError) =>
        new backupReplicationActionResult
        {
            id = context.ActionId,
            name = context.ActionRecord.name,
            idleRun = !locations?.Any() ?? true,
            executionResult = execError == null ? executionResult.success : executionResult.failure,
            errors = execError == null ? null : new[] { execError },
            locations = locations?.ToArray()
        };
}
