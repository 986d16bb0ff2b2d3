/*
 * Copies one backup set from a source location to each configured target location and reports one
 * combined action result. ExecuteAsync picks, per target, either an agent copy (a
 * backupCopyCommand, then registering the copy's metadata on the target storage) or the
 * replication service, and collects one BackupResult per attempted copy. When the source is on
 * local file storage, on-premises network shares are filled first by the agent, and one of those
 * copies then feeds the cloud targets. Per-copy failures are caught and recorded, so one bad
 * target does not stop the others.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    ///     Implements the upload backup action. Copies a backup to the target storages and registers the copies.
    /// </summary>
    public sealed class UploadBackupAction : AgentAction
    {
        /// <summary>
        /// Decompresses metadata that the agent returns in compressed form, before it is
        /// deserialized.
        /// </summary>
        private readonly ICompressionService compressionService;
        /// <summary>
        /// Turns the decompressed metadata stream into a backupSetMetadata.
        /// </summary>
        private readonly IJsonSerializer jsonSerializer;
        /// <summary>
        /// Used only by the byService option, which copies by backup id straight to a target
        /// storage.
        /// </summary>
        private readonly IReplicationService replicationService;

        /// <summary>
        ///     Initializes the replication action handler.
        /// </summary>
        /// <param name="replicationService">
        ///     Describes a service interface that copies a database to a target storage
        ///     destination.
        /// </param>
        public UploadBackupAction(
            ILog logger,
            IRequestService requestService,
            IAgentTaskService agentTaskService,
            IReplicationService replicationService,
            ICompressionService compressionService,
            IJsonSerializer jsonSerializer) : base(logger, agentTaskService, requestService)
        {
            this.replicationService = replicationService;
            this.compressionService = compressionService;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        ///     Executes the replication job asynchronously.
        /// </summary>
        /// <param name="context">Required. A context object that describes job execution context.</param>
        /// <returns>Returns a task instance that performs the execution.</returns>
        public override async Task<actionResult> ExecuteAsync(IJobActionContext context)
        {
            // EnsureArg throws when the action has no config, before any logging or lookups run.
            var config = context.GetConfig<uploadBackupActionConfig>();
            EnsureArg.IsNotNull(config);

            Logger.Info($"Starting the upload backups action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

            var agent = await GetAgentAsync(context);

            var sourceLocation = config.sourceLocation;
            EnsureArg.IsNotNull(sourceLocation);

            var targetLocations = config.targetLocations;
            // A null list and an empty list are both rejected, so the loops below always have at
            // least one target.
            if (targetLocations == null || !targetLocations.Any())
            {
                throw new Common.Contracts.Exceptions.NotFoundException("targetLocations");
            }

            var backupId = config.backupId;
            Logger.Debug($"Source BackupId {backupId}");

            // Holds results from both copy phases; a null result, returned for a copy onto the
            // same path, never enters it.
            var backupResults = new List<BackupResult>();
            var sourceStorage = await GetStorage(config.sourceLocation.storageId);
            // A null source storage counts as not local, so the two-phase path is skipped and
            // every target is copied straight from the source.
            var isSourceStorageLocal = sourceStorage?.IsObjectType("cyverex.graph.localFileStorage") ?? false;
            Logger.Debug($"Source Storage is local {isSourceStorageLocal}");

            if (isSourceStorageLocal)
            {
                // Loads all target storages with one filtered search instead of one request per
                // target.
                var storages = await GetStorages(targetLocations.Select(a => a.storageId));
                // A network storage that carries the cloud flag lands in the cloud set instead, so
                // the two sets never share an id.
                var onPremStorages = storages.Where(IsOnPremNetworkStorage)
                    .Select(a => a.GetId())
                    .ToHashSet();
                Logger.Debug($"OnPrem Network storages {string.Join(",", onPremStorages)}");

                // Cloud status depends only on the cloudStorage flag, whatever the storage type.
                var cloudNetworkStorages = storages.Where(IsCloudStorage)
                    .Select(a => a.GetId())
                    .ToHashSet();

                Logger.Debug($"Cloud Network storages {string.Join(",", cloudNetworkStorages)}");
                // A target whose storage the search did not return is in neither set: it is
                // skipped here and dropped at the cloud filter below if any on-site copy happened.
                var onprem = targetLocations.Where(a => onPremStorages.Contains(a.storageId));

                foreach (var target in onprem)
                {
                    Logger.Debug($"Copy by Agent {sourceLocation.path} to {target.path} ");
                    // On-site shares are always copied by the agent, whatever
                    // config.replicationOption says.
                    var result = await CopyBackupAsync(sourceLocation, target, backupId, config.managedHost, replicationOption.byAgent, context);
                    if (result != null)
                    {
                        backupResults.Add(result);
                    }
                }

                // When at least one on-site copy was attempted, the last registered one becomes the
                // source for the cloud uploads, so cloud storage is fed from the share rather than
                // from the local backup; with none registered the local backup stays the source.
                // Non-cloud, non-share targets are then dropped. When no on-site copy was
                // attempted, every target, including the shares, is copied again from the local
                // source below.
                if (backupResults.Any())
                {
                    // Only a result with a registered Backup can become the new source. Example:
                    // shares A then B, where B fails to register: A becomes the source. If none
                    // registered, last is null and the original source and id stay.
                    var last = backupResults.LastOrDefault(r => r.Backup != null);
                    sourceLocation = last?.Location ?? sourceLocation;
                    backupId = last?.Backup.id ?? backupId;
                    Logger.Debug($"Source location is changed {sourceLocation.path}, backupId {backupId} ");

                    targetLocations = targetLocations.Where(a => cloudNetworkStorages.Contains(a.storageId)).ToArray();
                }
            }

            // This phase uses the configured replication option rather than forcing the agent.
            foreach (var target in targetLocations)
            {
                var result = await CopyBackupAsync(sourceLocation,
                    target,
                    backupId,
                    config.managedHost,
                    config.replicationOption,
                    context);

                if (result != null)
                {
                    backupResults.Add(result);
                }

            }

            // Starts as success and is only downgraded by the checks below.
            var actionResult = new commonActionResult
            {
                name = config.name,
                id = context.ActionId,
                executionResult = executionResult.success
            };

            // Precedence is none over warning over success. A null ActionResult comes from a copy
            // that threw before the agent or service call, or from an option matching neither
            // branch. Example: {success, warning} gives warning; {success, null} gives none.
            if (!backupResults.Any() || backupResults.Any(r => r.ActionResult == null || r.ActionResult.executionResult == executionResult.none))
            {
                actionResult.executionResult = executionResult.none;
            }
            else if (backupResults.Any(r => r.ActionResult.executionResult == executionResult.warning))
            {
                actionResult.executionResult = executionResult.warning;
            }

            // Errors from all copies are merged; entries with the same message are kept once, the
            // first one seen.
            actionResult.errors = backupResults.Where(a => a.ActionResult?.errors != null)
                .SelectMany(a => a.ActionResult?.errors)
                .DistinctBy(a => a.message)
                .ToArray();

            return actionResult;
        }

        private async Task<BackupResult> CopyBackupAsync(backupLocation sourceLocation,
            backupLocation targetLocation,
            string backupId,
            softLink managedHost,
            replicationOption replicationOption,
            IJobActionContext context)
        {
            // Plain string equality, so paths that differ only in case or separators count as
            // different. Returning null keeps this target out of the results entirely.
            if (sourceLocation.path.Equals(targetLocation.path))
            {
                Logger.Warn("Attempting to copy backup to itself");
                return null;
            }

            // Location is set up front so the result names its target even if the copy fails;
            // ExecuteAsync reads it when switching the source.
            var backupResult = new BackupResult
            {
                Location = targetLocation
            };

            // An exception here, such as from event logging, is only logged; the result comes back
            // with ActionResult null, which ExecuteAsync reports as none.
            try
            {
                await context.Messages.LogEventAsync(
                    managedHost,
                    null,
                    EventLogId.CopyBackupFile,
                    MessageParams.Build("Source", sourceLocation.path, "Destination", targetLocation.path),
                    null,
                    Path.GetFileName(sourceLocation.path)
                );

                // The default option behaves like byAgent. Any other value matches neither branch,
                // so nothing is copied and ActionResult stays null.
                if (replicationOption.Equals(replicationOption.@default) ||
                    replicationOption.Equals(replicationOption.byAgent))
                {
                    await CopyBackupByAgentAsync(
                        sourceBackupId: backupId,
                        sourceLocation: sourceLocation,
                        targetLocation: targetLocation,
                        managedHost,
                        context: context,
                        backupResult: backupResult
                    );
                }
                else if (replicationOption.Equals(replicationOption.byService))
                {
                    await CopyBackupByServiceAsync(
                            sourceBackupId: backupId,
                            targetLocation: targetLocation,
                            context: context,
                            backupResult: backupResult
                    );
                }
            }
            catch (System.Exception e)
            {
                Logger.Warn($"Failed to copy backup. Source:{sourceLocation.path} Target: {targetLocation.path}", e);
            }

            return backupResult;
        }

        private Task<fileStorage> GetStorage(string storageId)
        {
            // The lookup may yield null, which ExecuteAsync treats as a non-local source.
            return RequestService.TryGetAsync<fileStorage>(GraphPath.Build(GraphPath.Storages, storageId));
        }

        private Task<List<fileStorage>> GetStorages(IEnumerable<string> storageIds)
        {
            // Single quotes are doubled to escape them. Example: ids "a" and "b'c" give id eq 'a'
            // or id eq 'b''c'. A null id yields id eq ''.
            var filter = string.Join(" or ", storageIds.Select(id => $"id eq '{id?.Replace("'", "''")}'"));
            return RequestService.SearchAllAsync<fileStorage>(GraphPath.Storages, options: new[] { new FilterOption(filter) });
        }

        private static bool IsLocalStorage(GraphObject s)
        {
            // A missing type is read as generic, so an untyped storage is neither local nor
            // network.
            return s.Get("type", storageType.generic) == storageType.local;
        }

        private static bool IsNetworkStorage(GraphObject s)
        {
            return s.Get("type", storageType.generic) == storageType.network;
        }

        private static bool IsOnPremNetworkStorage(GraphObject s)
        {
            return IsNetworkStorage(s) && !IsCloudStorage(s);
        }

        private static bool IsCloudStorage(GraphObject s)
        {
            // A missing flag counts as not cloud.
            return s.Get("cloudStorage", false);
        }

        private async Task CopyBackupByServiceAsync(string sourceBackupId, backupLocation targetLocation, IJobActionContext context, BackupResult backupResult)
        {

            try
            {
                // The service copies by backup id to a storage id; neither the source nor the
                // target path is passed.
                backupResult.Backup = await replicationService.ReplicateBackupAsync(sourceBackupId, targetLocation.storageId, context.CancellationToken);

                backupResult.ActionResult = new agentActionResult
                {
                    id = context.ActionId,
                    executionResult = executionResult.success,
                };
            }
            catch (System.Exception e)
            {
                // A failure is recorded with the exception's errors instead of being rethrown, so
                // the remaining targets still run.
                backupResult.ActionResult = new agentActionResult
                {
                    id = context.ActionId,
                    idleRun = false,
                    errors = e.ToExecutionErrors(),
                    commandResult = null,
                    executionResult = executionResult.failure
                };
            }
        }

        private async Task CopyBackupByAgentAsync(string sourceBackupId,
            backupLocation sourceLocation,
            backupLocation targetLocation,
            softLink managedHost,
            IJobActionContext context,
            BackupResult backupResult)
        {
            try
            {
                // The source backup set is loaded first, with its passphrase expanded, so the
                // registered copy can reuse that passphrase. If this call throws, no copy is
                // attempted and a failure is recorded.
                var sourceBackupSet = await RequestService.GetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, sourceBackupId), options: new[] { new ExpandOption("passphrase") });

                backupResult.ActionResult = await ExecuteCommandAsync<agentActionResult>(context,
                     new backupCopyCommand
                     {
                         sourceLocation = sourceLocation,
                         targetLocation = targetLocation
                     });

                // Registration happens only when the agent returned a copy result with metadata;
                // otherwise Backup stays null and this copy cannot become the source for the cloud
                // phase.
                if (backupResult.ActionResult.commandResult is backupCopyCommandResult copyCmdResult)
                {
                    if (copyCmdResult.backupSet is not null
                        || copyCmdResult.compressedMetadata is not null)
                    {
                        // A plain backupSet is preferred; compressed metadata is decoded only when
                        // the plain one is absent.
                        if (copyCmdResult.compressedMetadata is not null
                                && copyCmdResult.backupSet is null)
                        {
                            var memoryStream = await compressionService.DecompressAsync(copyCmdResult.compressedMetadata);
                            copyCmdResult.backupSet = jsonSerializer.Deserialize<backupSetMetadata>(memoryStream);
                        }

                        backupResult.Backup = await RegisterBackupAsync(copyCmdResult.backupSet, targetLocation, managedHost?.id, sourceBackupSet.passphrase);
                    }
                }
            }
            catch (System.Exception e)
            {
                // This replaces any agent result already stored, so a copy that succeeded but then
                // failed to register is reported as a failure.
                backupResult.ActionResult = new agentActionResult
                {
                    id = context.ActionId,
                    idleRun = false,
                    errors = e.ToExecutionErrors(),
                    commandResult = null,
                    executionResult = executionResult.failure
                };
            }
        }

        private async Task<backupSet> RegisterBackupAsync(backupSetMetadata backupMeta, backupLocation location, string hostId, string passphase)
        {
            // The lookup only drives a warning; registration is still attempted when the storage
            // is missing.
            var storage = await RequestService.TryGetAsync(GraphPath.Build(GraphPath.Storages, location.storageId));
            if (storage is null)
            {
                Logger.Warn($"Storage {location.storageId} is missing");
            }

            var rdata = new Dictionary<string, object>
            {
                ["metadata"] = backupMeta,
                ["hostId"] = hostId,
                ["passphrase"] = passphase
            };

            // Runs the register action on the target storage, passing the copy's metadata, the
            // host id and the source's passphrase.
            var result = await RequestService.ExecuteActionAsync(
                            GraphPath.Build(GraphPath.Storages, location.storageId, "cyverex.graph.registerBackup"),
                            rdata);

            // The as-cast yields null for any other result type, leaving Backup null just as if
            // nothing had been registered.
            var backupDb = result as backupSet;

            return backupDb;
        }
    }
}
