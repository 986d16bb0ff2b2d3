/*
 * Runs local-storage retention for one managed host as a job action. ExecuteAsync reads the action
 * config and hands it to PerformRetentionAsync, which first applies each enabled backup-set
 * retention rule, narrowed to that host's local storage. It then lists the host's local storages
 * and the deleted-item records of its local backup sets, groups those records by storage, and asks
 * the host's agent to remove the backup files or report the storage state. Storage info that the
 * agent returns is synced into the matching storage object, and deleted-item records are removed
 * once the agent confirms. Per-rule and agent failures become job messages instead of exceptions.
 */
namespace Cyverex.ServiceManager.ForestRecovery.Action;

using log4net;
using System.Threading.Tasks;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Retention.Contracts.Services;
using EnsureThat;
using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using System.IO;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.Extensions.Primitives;

/// <summary>
/// Local storage retention action.
/// </summary>
public sealed class LocalStorageRetentionAction : AgentAction, ILocalStorageRetentionService
{
    /// <summary>
    /// Injected through the constructor and used only to write agent-reported storage info back to
    /// a storage object.
    /// </summary>
    private readonly ILocalStorageService localStorageService;
    /// <summary>
    /// Source of the backup-set retention rules and the service that runs each rule.
    /// </summary>
    private readonly IRetentionService retentionService;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalStorageRetentionAction" /> class.
    /// </summary>
    /// <param name="logger">Logger.</param>
    /// <param name="requestService">Request service.</param>
    /// <param name="localStorageService">Local storage service.</param>
    /// <param name="agentTaskService">Agent task service.</param>
    /// <param name="retentionService">Retention service.</param>
    public LocalStorageRetentionAction(
        ILog logger,
        IRequestService requestService,
        ILocalStorageService localStorageService,
        IAgentTaskService agentTaskService,
        IRetentionService retentionService)
        : base(logger, agentTaskService, requestService)
    {
        this.localStorageService = localStorageService;
        this.retentionService = retentionService;
    }

    /// <inheritdoc/>
    public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        try
        {
            // The typed config is passed where an agentActionConfig is expected, so it must derive
            // from that type.
            localStorageRetentionActionConfig config = context.GetConfig<localStorageRetentionActionConfig>();
            return await this.PerformRetentionAsync(context, config);
        }
        catch (Exception ex)
        {
            this.Logger.Error("Failed to perform local storage retention", ex);
            // A bare throw rethrows the same exception with its stack trace after logging, so the
            // job still sees the failure.
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task ApplyBackupSetRulesAsync(IJobActionContext context, agentActionConfig actionConfig)
    {
        this.Logger.Info($"Apply BackupSets retention rules");
        // Get the retention rules for the backup sets
        var retentionRules = await this.retentionService.GetRulesAsync(GraphPath.BackupSets);
        // Apply the retention rules to the backup sets
        foreach (var rule in retentionRules.Where(a => !a.disabled))
        {
            // This check sits outside the try, so a cancellation stops the whole loop. A
            // cancellation raised inside PerformRetentionAsync is instead caught below as a rule
            // failure, and the check on the next pass then throws.
            context.CancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Add filter with hostId and storageType
                rule.filter += $" and {nameof(backupSet.hostId) 
                } eq '{actionConfig.managedHost.id
                }' and {nameof(backupSet.storageType)
                } eq '{storageType.local}'";
                var result = await retentionService.PerformRetentionAsync(rule, context.CancellationToken);
                // Comparing with true treats a null Items list the same as an empty one.
                if (result.Items?.Any() == true)
                {
                    foreach (var item in result.Items)
                    {
                        // Log deletions 
                        this.Logger.Info($"Deleted {item.ObjectType} count: {item.DeletedCount}");
                    }
                }
            }
            catch (Exception ex)
            {
                // One failing rule is reported and logged, and the loop goes on with the remaining
                // rules.
                await context.Messages.ReportErrorAsync(Cyverex.ServiceManager.Resources.Messages.Jobs_RetentionRuleFailed, rule.name, ex.Message);
                this.Logger.Error($"Failed to process retention rule {rule.name}.", ex);
            }
        }
    }

    /// <inheritdoc/>
    public async Task<actionResult> PerformRetentionAsync(IJobActionContext context, agentActionConfig actionConfig)
    {
        // Both guards throw before any work starts, if the config is null or the host id is null
        // or empty.
        _ = EnsureArg.IsNotNull(actionConfig);
        _ = EnsureArg.IsNotEmpty(actionConfig.managedHost?.id);
        string hostId = actionConfig.managedHost?.id;

        this.Logger.Info($"Starting the local storage retention action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        //
        // Apply backupSet retention rules
        //
        await this.ApplyBackupSetRulesAsync(context, actionConfig);

        // Get all local storages of the host
        IEnumerable<QueryOption> queryOptions = new[]
        {
            new FilterOption($"{nameof(backupSet.hostId)} eq '{hostId}' and type eq '{storageType.local}'"),
        };
        // The storage query matches on hostId and on type, whereas the backup-set filters use
        // storageType.
        List<GraphObject> localStorages = await this.RequestService.SearchAllAsync(GraphPath.Storages, null, queryOptions);
        // With no local storage on the host, the run counts as an idle success, although the
        // backup-set rules above have already run.
        if (!localStorages.Any())
        {
            this.Logger.Info($"No local storages to manage. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
            return new commonActionResult()
            {
                id = context.ActionId,
                name = actionConfig.name,
                idleRun = true,
                executionResult = executionResult.success,
            };
        }

        // Collects the storage info from each group that produced one; it decides at the end
        // whether the run failed.
        List<localStorageInfo> localStoragesInfo = new();

        // Get all deleted backups from the backup sets
        string deleteBackupsQueryFilter
            = $"nestedType eq 'cyverex.graph.backupSet'"
            + $" and {nameof(backupSet.hostId)} eq '{hostId}'"
            + $" and {nameof(backupSet.storageType)} eq '{storageType.local}'";
        queryOptions = new[]
        {
            new FilterOption(deleteBackupsQueryFilter),
        };
        // Records for deleted local backup sets of this host; each one carries the storageId,
        // backupId and location of the removed backup.
        var deletedBackups = await this.RequestService.SearchAllAsync(GraphPath.DeletedItems, null, queryOptions);
        // Group by storage
        var deletedBackupsGroups = deletedBackups.GroupBy(a => a.Get<string>(nameof(backupSet.storageId), null));
        foreach (var deletedBackupsGroup in deletedBackupsGroups)
        {
            localStorageInfo storageInfo = null;
            // Get deleted backup ids and storage location
            var ids = deletedBackupsGroup.Select(a => a.Get<string>(nameof(backupSet.backupId), null)).ToArray();
            // Only the first record's location is used, and its directory is taken as the storage
            // path, so "D:\B\set1.bak" gives "D:\B". Without a location, the path comes from the
            // storage object whose id equals the group key.
            var backupLocation = deletedBackupsGroup.Select(a => a.Get<string>(nameof(backupSet.location), null)).FirstOrDefault();
            var storagePath = !string.IsNullOrEmpty(backupLocation)
                ? Path.GetDirectoryName(backupLocation)
                : localStorages
                    .Where(s => s.GetId() == deletedBackupsGroup.Key)
                    .Select(s => s.Get<string>("location", null))
                    .FirstOrDefault();
            if (ids.Any())
            {
                // Delete backups
                storageInfo = await this.DeleteBackupsAsync(context, ids, storagePath);
                // The cloud records are removed only after the agent returned storage info. On an
                // agent failure they stay in DeletedItems, and the next run's query finds them
                // again.
                if (storageInfo != null)
                {
                    // Delete backup objects in cloud
                    var itemIds = deletedBackupsGroup.Select(a => a.GetId()).ToArray();
                    await this.RequestService.BatchDeleteAsync(GraphPath.DeletedItems, itemIds);
                }
            }
            else
            {
                // Asks the agent for the storage's current state without deleting anything.
                storageInfo = await this.GetStorageInfoAsync(context, storagePath);
            }

            if (storageInfo != null)
            {
                // Update storage info (used / free space)
                var storageObject = localStorages.FirstOrDefault(a => string.Equals(a.Get<string>("location", null), storageInfo.location, StringComparison.OrdinalIgnoreCase));
                if (storageObject != null)
                {
                    await this.localStorageService.SyncBackupsAsync(storageObject.GetId(), storageInfo);
                }
                localStoragesInfo.Add(storageInfo);
            }
        }

        var actionResult = new commonActionResult()
        {
            name = actionConfig.name,
            id = context.ActionId,
            executionResult = executionResult.success,
        };
        // Failure only when deleted records existed and no group returned storage info. For
        // example, three groups where one agent call succeeds still count as success.
        if (deletedBackups.Any() && !localStoragesInfo.Any())
        {
            actionResult.executionResult = executionResult.failure;
        }

        return actionResult;
    }

    /// <summary>
    /// Deletes backups of the local storage.
    /// </summary>
    /// <param name="context">Job action context.</param>
    /// <param name="ids">Backup ids to delete.</param>
    /// <param name="storageLocation">Storage location.</param>
    /// <returns>The storage information.</returns>
    private async Task<localStorageInfo> DeleteBackupsAsync(IJobActionContext context, string[] ids, string storageLocation)
    {
        // Stays null when the agent result is not a removeBackupCommandResult, when it has no
        // storage, or when the call throws.
        localStorageInfo result = null;
        try
        {
            var agentRequest = new removeBackupCommand { backupIds = ids, backupStoragePath = storageLocation };
            // The command is sent to the host's agent through the base AgentAction, and the typed
            // command result is read from the returned agentActionResult.
            var agentResult = await this.ExecuteCommandAsync<agentActionResult>(context, agentRequest);
            if (agentResult.commandResult is removeBackupCommandResult resultCommand
                && resultCommand.storage != null)
            {
                result = resultCommand.storage;
            }
        }
        catch (Exception ex)
        {
            // The config is read again here only to name the host in the warning. The exception is
            // not rethrown, so the caller sees null.
            var config = context.GetConfig<agentActionConfig>();
            await context.Messages.ReportWarningAsync(Cyverex.ServiceManager.Resources.Messages.Jobs_LocalBackupDeletionFailed, config.managedHost?.objectName, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Gets information of the specified storage.
    /// </summary>
    /// <param name="context">Job action context.</param>
    /// <param name="storageLocation">Storage location.</param>
    /// <returns>The storage information.</returns>
    private async Task<localStorageInfo> GetStorageInfoAsync(IJobActionContext context, string storageLocation)
    {
        // Null results follow the same rules as DeleteBackupsAsync, and the caller then skips the
        // sync for this group.
        localStorageInfo result = null;
        try
        {
            var agentRequest = new storageInfoCommand { backupStoragePath = storageLocation };
            var agentResult = await this.ExecuteCommandAsync<agentActionResult>(context, agentRequest);
            if (agentResult.commandResult is storageInfoCommandResult resultCommand
                && resultCommand.storage != null)
            {
                result = resultCommand.storage;
            }
        }
        catch (Exception ex)
        {
            var config = context.GetConfig<agentActionConfig>();
            // The warning names both the host and the storage path that the agent was asked about.
            await context.Messages.ReportWarningAsync(Cyverex.ServiceManager.Resources.Messages.Jobs_GetLocalStorageFailed, config.managedHost?.objectName, storageLocation, ex.Message);
        }
        return result;
    }
}
