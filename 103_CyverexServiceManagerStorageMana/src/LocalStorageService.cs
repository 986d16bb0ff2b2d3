/*
 * Implements the lifecycle hooks and operations for storages that live on a managed host's local
 * file system. The create and modify hooks validate the path and copy it into location, while the
 * read hook adds usedSpace by summing the sizes of the storage's backup sets. SyncBackupsAsync
 * registers each backup listed in host-reported metadata through the backup set service,
 * unregisters stored backups absent from that list, then refreshes the space figures. DeleteAsync
 * refuses removal while a domain controllers backup job references the storage unless removeRefs
 * is set, and deleting a local backup saves a soft-deleted copy through the deleted entities
 * service.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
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
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using IExecutionContextService = Cyverex.ServiceManager.Service.Contracts.IExecutionContextService;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    /// <summary>
    /// Provides lifecycle management for Local storages.
    /// </summary>
    public partial class LocalStorageService : ILocalStorageService
    {

        /// <summary>
        /// The logging utilities to use.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Connectivity to backend provider.
        /// </summary>
        private readonly IRequestService requestService;

        /// <summary>
        /// Backup management services.
        /// </summary>
        private readonly IBackupSetService backupSetService;

        /// <summary>
        /// Soft deleted items management.
        /// </summary>
        private readonly IDeletedEntitiesService deletedEntitiesService;

        /// <summary>
        /// Provides the current request execution context.
        /// </summary>
        private readonly IExecutionContextService contextService;

        /// <summary>
        /// JSON serialization utilities.
        /// </summary>
        private readonly IJsonSerializer jsonSerializer;

        /// <summary>
        /// Compression utilities.
        /// </summary>
        private readonly ICompressionService compressionService;

        /// <summary>
        /// Secondary n:1 props used by this service.
        /// </summary>
        private readonly string[] mediaProps;

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="logger">The logging utilities to use.</param>
        /// <param name="deletedEntitiesService">Soft deleted items management services.</param>
        /// <param name="contextService">Execution request context utilities.</param>
        /// <param name="backupSetService">Backup set utilities.</param>
        /// <param name="compressionService">Compression services.</param>
        /// <param name="jsonSerializer">JSON serialization utilities.</param>
        /// <param name="requestService">Connectivity to backend provider.</param>
        public LocalStorageService(ILog logger,
            IDeletedEntitiesService deletedEntitiesService,
            IExecutionContextService contextService,
            IBackupSetService backupSetService,
            ICompressionService compressionService,
            IJsonSerializer jsonSerializer,
            IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.deletedEntitiesService = deletedEntitiesService;
            this.backupSetService = backupSetService;
            this.contextService = contextService;
            this.compressionService = compressionService;
            this.jsonSerializer = jsonSerializer;
            // nameof yields the plain string "usedSpace"; PostReadAsync checks the requested
            // attributes against this list to decide whether the extra backup set query is worth
            // running.
            this.mediaProps = new[] { nameof(fileStorage.usedSpace) };
        }

        /// <inheritdoc/>
        public Task PostCreateAsync(CreateRequest request)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public async Task PreCreateAsync(CreateRequest request)
        {
            var storage = request.Item;
            // A missing path and an empty one are treated alike, both rejected below before any
            // lookup is made.
            var path = storage.Get<string>(nameof(localFileStorage.path), null);

            if (string.IsNullOrEmpty(path))
            {
                throw new BadRequestException();
            }

            // Validation runs before the host lookup, so a bad path fails fast with
            // BadRequestException and no request reaches the provider.
            this.ValidatePath(path);

            var hostId = storage.Get<string>(nameof(localFileStorage.hostId), null);

            if (string.IsNullOrEmpty(hostId))
            {
                throw new BadRequestException();
            }

            // TryGetAsync lets an unknown host id surface as NotFoundException rather than as a
            // provider error.
            var targetHost = await requestService
                .TryGetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), flow: ExecutionFlow.LocalOnly);

            if (targetHost is null)
            {
                throw new NotFoundException();
            }

            // A caller-supplied serverName is kept; only when it is null or empty does it default
            // to the host's object name.
            if (string.IsNullOrEmpty(storage.Get<string>(nameof(localFileStorage.serverName), null)))
            {
                storage.Set(nameof(localFileStorage.serverName), targetHost.GetObjectName());
            }

            // location is set to the path exactly as given, not the environment-expanded form that
            // ValidatePath checked, and type is forced to local whatever the caller sent.
            storage.Set(nameof(managedStorage.location), path);
            storage.Set(nameof(managedStorage.type), storageType.local);
        }

        /// <inheritdoc/>
        public Task PreModifyAsync(UpdateEntityRequest update)
        {
            var fs = update.Item;
            var location = fs.Get<string>(nameof(localFileStorage.path), null);

            // A null path means the update does not touch it, so location is left alone; when
            // present it is validated and mirrored into location to keep the two equal.
            if (location is not null)
            {
                ValidatePath(location);
                fs.Set(nameof(localFileStorage.location), location);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public Task PostModifyAsync(UpdateEntityRequest update)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public Task PreReadAsync(ReadRequest request)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public async Task PostReadAsync(GetObjectRequest request)
        {
            // The outer check skips all work unless usedSpace, or all attributes, were requested;
            // since mediaProps holds only usedSpace the inner check repeats it, leaving room for
            // more media props.
            if (request.Attributes.IsAllOrSelectedAnyOf(this.mediaProps))
            {
                var entity = request.GetResponse().Item;

                if (request.Attributes.IsAllOrSelectedAnyOf(nameof(fileStorage.usedSpace)))
                {
                    // grab the used size
                    try
                    {
                        // The last key of the request path is taken as the storage id.
                        var usedSpace = await this.GetUsedSizeAsync(request.Path.LastKey);
                        entity.Set(nameof(fileStorage.usedSpace), usedSpace);
                    }
                    catch (Exception ex)
                    {
                        // A failed size lookup is only logged, so the read still succeeds, just
                        // without usedSpace.
                        this.logger.Warn($"Failed to get used storage size {entity}", ex);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public async Task UpdateStorageAsync(string storageId, localStorageInfo storageInfo)
        {
            // Only location, freeSpace and capacity from the reported info are placed on the
            // update object; the typed path segment addresses the storage as a localFileStorage.
            var updateStorage = new localFileStorage
            {
                location = storageInfo.location,
                freeSpace = storageInfo.freeSpace,
                capacity = storageInfo.capacity
            };

            await requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Storages, storageId, "cyverex.graph.localFileStorage"),
                updateStorage,
                flow: ExecutionFlow.LocalOnly);
        }

        /// <inheritdoc/>
        public async Task DeleteAsync(string storageId, bool removeRefs, bool deleteBackups)
        {
            var localStorage = await requestService.GetAsync<localFileStorage>(GraphPath.Build(GraphPath.Storages, storageId),
                flow: ExecutionFlow.LocalOnly);

            logger.Info($"Deleting local storage {localStorage}");

            // passing all backup policies
            var query = new[]
            {
                    new ExpandOption("controllers", "storages")
            };

            // Expanding controllers and storages loads each job's storage list in the same search,
            // so the reference check below needs no further requests.
            var policies = await this.requestService.SearchAllAsync<domainControllersBackupJob>(GraphPath.Build(GraphPath.Jobs, "cyverex.graph.domainControllersBackupJob"),
                    options: query,
                    flow: ExecutionFlow.LocalOnly);

            foreach (var policy in policies)
            {
                // The null-conditional lets a job with no storages pass the check.
                var storage = policy.storages?.FindById(storageId);

                // The check runs over all jobs before anything is deleted, so a refusal leaves
                // both the backups and the storage record untouched.
                if (storage is not null && !removeRefs)
                {
                    throw new BadRequestException(string.Format(Errors.StorageMgmt_LocalStoragePlanRefExists, localStorage.GetName(), policy.GetName()));
                }
            }

            if (deleteBackups)
            {
                // Backups go first, while the storage record still exists.
                await this.backupSetService.DeleteBackupsAsync(storageId);
            }

            // delete the storage now that its no longer in use
            await this.requestService.DeleteAsync(GraphPath.Build(GraphPath.Storages, storageId), ExecutionFlow.LocalOnly);
        }

        /// <inheritdoc/>
        public async Task<BackupSyncResult> SyncBackupsAsync(string storageId, localStorageInfo storageInfo)
        {
            var syncResult = new BackupSyncResult();

            // track register/unregister calls

            var localStorage = await requestService.GetAsync<localFileStorage>(GraphPath.Build(GraphPath.Storages, storageId),
                flow: ExecutionFlow.LocalOnly);

            // The host id stored on the storage selects which managed host the backups are
            // registered against.
            var hostId = localStorage.Get<string>(nameof(localFileStorage.hostId));

            var host = await requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId),
                flow: ExecutionFlow.LocalOnly);

            // discover backups from the metadata
            var registrationResult = await this.RegisterBackupsAsync(localStorage, host, storageInfo);

            // currently, it always registers the backups. If we need to switch to a state model where we need to track the state of separate backups,
            // then we need it to be idempotent

            syncResult.Registered = registrationResult
                .Where(b => !b.AlreadyExists)
                .Select(b => b.Backup)
                .ToArray();

            // discover registered, but not found backups using the provided metadata
            var existing = await requestService.SearchAllAsync<backupSet>(GraphPath.Build(GraphPath.Storages, storageId, "backupSets"),
                flow: ExecutionFlow.LocalOnly);

            // A stored backup set counts as missing when its id matches no backup in the
            // registration results. Example: metadata lists A and B while A and C are stored; A
            // already exists and B is new, so Registered is [B] and C is missing. With no metadata
            // at all, every stored backup is missing.
            var missing = existing.Where(b => registrationResult.Select(c => c.Backup).FindById(b.GetId(), nameof(b.id)) is null).ToArray();

            if (missing.Any())
            {
                this.logger.Warn($"Unregistering missing backups. Storage: {storageId} Count: {missing.Length}");

                // remove references of missing backups
                await this.requestService.BatchDeleteAsync(GraphPath.BackupSets, missing.Select(b => b.GetId()).ToArray(),
                    ExecutionFlow.LocalOnly);
            }

            // Space figures are refreshed even when nothing was registered or removed.
            await this.UpdateStorageAsync(storageId, storageInfo);

            syncResult.Deleted = missing;

            return syncResult;
        }

        /// <inheritdoc/>
        public async Task<storageLocation> AcquireAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
        {
            var localStorage = await requestService.TryGetAsync<localFileStorage>(GraphPath.Build(GraphPath.Storages, storageId), flow: ExecutionFlow.LocalWithRefresh);
            var storagePath = localStorage?.Get<string>(nameof(localFileStorage.path), null);

            if (string.IsNullOrEmpty(storagePath))
            {
                // handle missing owners
                throw new NotFoundException();
            }

            // A GUID initiator id is normalized to its canonical lowercase hyphenated form; any
            // other non-empty id is used as given.
            var targetFolder = this.GetMediaId(inititatorId);
            // The folder name pairs the media id with the initiator type in brackets, so an id
            // "abc" of type "job" under "D:\Backups" gives "D:\Backups\abc [job]".
            var targetPath = Path.Combine(storagePath, string.Format(targetFolder + $" [{inititatorType}]"));

            return new storageLocation()
            {
                path = targetPath
            };
        }

        /// <inheritdoc/>
        public Task<storageCredentials> GetCredentialsAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
        {
            // Each call returns a fresh random id with account and key left null.
            return Task.FromResult(new storageCredentials()
            {
                account = null,
                key = null,
                id = Guid.NewGuid().ToString()
            });
        }

        /// <inheritdoc/>
        public Task ReleaseAsync(string locationId)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        public Task ValidateAsync(GraphObject enity)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public async Task DeleteBackupAsync(backupSet backup)
        {
            // Only local backups are handled; a backup of any other storage type is left
            // untouched.
            if (backup.storageType == storageType.local)
            {
                var storage = await this.requestService.TryGetAsync<fileStorage>(
                    GraphPath.Build(GraphPath.Storages, backup.storageId),
                    flow: ExecutionFlow.LocalOnly);

                if (storage is not null)
                {
                    // send event
                    var messages = contextService.Get()?.Messages;

                    // Reporting is skipped when there is no current execution context or it
                    // carries no message channel.
                    if (messages is not null)
                    {
                        // A missing host name falls back to the host id, and a null size is
                        // formatted as zero.
                        await messages.ReportAsync(storage, Messages.StorageMgmt_MarkingBackupDeletion, backup.name, backup.hostName ?? backup.hostId, backup.size.GetValueOrDefault().FormatSize(), backup.location);
                    }
                }

                // The soft-deleted copy is saved even when the storage record no longer exists;
                // only the message depends on it.
                await deletedEntitiesService.SaveDeletedItemsAsync(backup);
            }
        }

        /// <inheritdoc/>
        public Task CreateBackupAsync(backupSet backup)
        {
            // An explicitly set storageType is kept; local is only the default.
            if (!backup.IsValueSet(nameof(backupSet.storageType)))
            {
                backup.Set(nameof(backupSet.storageType), storageType.local);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Validates a storage path.
        /// </summary>
        /// <param name="storagePath">The path to validate.</param>
        /// <exception cref="BadRequestException"></exception>
        private void ValidatePath(string storagePath)
        {
            // Needs to be an expanded absolute path and not one with env. variables, etc.
            string expandedPath = Environment.ExpandEnvironmentVariables(storagePath);

            // Checked after expansion, so "%ProgramData%\Backups" passes once it expands to a
            // rooted path, while a relative path such as "backups\daily" is rejected.
            if (!Path.IsPathRooted(expandedPath))
            {
                throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
            }

            var pathRoot = Path.GetPathRoot(expandedPath);

            // The root is sliced off first so that only the remainder is searched for invalid path
            // characters.
            if (expandedPath[pathRoot.Length..].IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
            }

            try
            {
                // GetFullPath is called only for the exceptions it raises on malformed paths; any
                // of them is reported as the same invalid path error.
                Path.GetFullPath(expandedPath);
            }
            catch (Exception)
            {
                throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
            }
        }

        /// <summary>
        /// Registers local backups from storage info.
        /// </summary>
        /// <param name="storage">The local storage instance.</param>
        /// <param name="host">The hsot instance.</param>
        /// <param name="storageInfo">The serialize metadata.</param>
        /// <returns>The registration result.</returns>
        private async Task<IEnumerable<BackupRegistrationResult>> RegisterBackupsAsync(fileStorage storage, managedHost host, localStorageInfo storageInfo)
        {
            var result = new List<BackupRegistrationResult>();

            // Compressed metadata is unpacked only when no backup sets were given directly, and
            // the result is stored back on storageInfo, so the caller's object carries the
            // deserialized sets afterwards.
            if (storageInfo?.compressedMetadata is not null && storageInfo.backupSets is null)
            {
                // decompress first
                var jsonData = await compressionService.DecompressAsync(storageInfo.compressedMetadata);
                storageInfo.backupSets = this.jsonSerializer.Deserialize<backupSetMetadata[]>(jsonData);
            }

            // A null storageInfo, or one with neither sets nor metadata, yields an empty result.
            if (storageInfo?.backupSets is not null)
            {
                foreach (var item in storageInfo.backupSets)
                {
                    // Each backup set is registered in turn, awaiting one before the next, and
                    // every result is kept so the caller can tell new backups from existing ones.
                    result.Add(await this.backupSetService.RegisterAsync(item, host, storage, null));
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the used resource id to use for media scoping.
        /// </summary>
        /// <param name="preferredId">A preferred id to use. Ignored if invalid guid.</param>
        /// <returns>The id to use for this resource.</returns>
        private string GetMediaId(string preferredId = null)
        {
            // Parsing and reformatting gives one canonical text for a GUID written in any accepted
            // form, such as braced or upper case.
            if (preferredId is not null && Guid.TryParse(preferredId, out var safeId))
            {
                return safeId.ToString();
            }

            if (!string.IsNullOrEmpty(preferredId))
            {
                return preferredId;
            }

            // Only a null or empty id reaches here, and each call then returns a new random GUID.
            return Guid.NewGuid().ToString();
        }

        private async Task<long> GetUsedSizeAsync(string storageId)
        {
            var backups = await requestService.SearchAllAsync<backupSet>(
                GraphPath.Build(GraphPath.Storages, storageId, "backupSets"));

            // Backups with no recorded size count as zero, so sizes 100, null and 50 total 150.
            return backups.Sum(b => b.size == null ? 0 : (long)b.size);
        }
    }
}
