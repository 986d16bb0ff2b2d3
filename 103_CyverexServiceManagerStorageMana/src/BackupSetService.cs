/*
 * Registers backup sets in a graph-backed store through the request service and looks up their
 * instances by backup identifier, storage and cloud flag. Registration first checks for an
 * existing record in the target storage. It then builds or clones a backupSet whose metadata is
 * serialized to JSON and compressed, reports progress to the current execution context, and
 * creates the record. When the metadata lists domain controllers, it takes a named lock per
 * forest, upserts a persistentForest record and creates one persistentDomainController record per
 * controller. Unregistering deletes a backup's controller records in one batch, first handing the
 * lastSnapshot flag to another record with the same name.
 */
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts.Compression;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Models;
using log4net;
using Microsoft.Extensions.Primitives;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    using Cyverex.ServiceManager.Resources;
    using System.Net;

    /// <summary>
    /// A service for backup set operations.
    /// </summary>
    public class BackupSetService : IBackupSetService
    {
        #region Constructor

        /// <summary>
        /// Initialize a new instance of <see cref="BackupSetService"/>.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="requestService"></param>
        /// <param name="serializer"></param>
        /// <param name="metaLock"></param>
        /// <param name="compressionService"></param>
        public BackupSetService(ILog logger,
                                IRequestService requestService,
                                IExecutionContextService contextService,
                                INamedLocker metaLock,
                                IJsonSerializer serializer,
                                ICompressionService compressionService)
        {
            // Dependencies are stored as given. The request service carries every read and write
            // to the graph, and the named locker serializes controller registration per forest.
            this.logger = logger;
            this.serializer = serializer;
            this.requestService = requestService;
            this.metaLock = metaLock;
            this.contextService = contextService;
            this.compressionService = compressionService;

            forests = new ConcurrentDictionary<string, persistentForest>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets an instance of an <see cref="backupSet"/> present in the specified storage or null
        /// if not found.
        /// </summary>
        /// <param name="backupId">The backup identifier.</param>
        /// <param name="storageId">The ID of the <see cref="fileStorage"/> where searching for the instance.</param>
        /// <returns>The <see cref="backupSet"/>.</returns>
        public async Task<backupSet> GetStorageCopyAsync(string backupId,
                                                         string storageId)
        {
            // Single quotes are doubled so the value stays inside its quoted literal; for example
            // a'b becomes a''b. A null id interpolates as nothing between the quotes.
            var filter = $"{nameof(backupSet.backupId)} eq '{backupId?.Replace("'", "''")}' and storageId eq '{storageId?.Replace("'", "''")}'";

            // Should not be multiple copies in the same storage
            return await requestService.SearchFirstAsync<backupSet>(GraphPath.BackupSets,
                                                                    null,
                                                                    new QueryOption[] { new FilterOption(filter) });
        }

        /// <summary>
        /// Gets <see cref="backupSet"/>(s) from the <see cref="fileStorage"/> where they are present
        /// excluding the current backup location.
        /// </summary>
        /// <param name="backup">The <see cref="backupSet"/> to find the copies.</param>
        /// <returns>The <see cref="backupSet"/>.</returns>
        public async Task<IEnumerable<backupSet>> GetCopiesAsync(backupSet backup)
        {
            // Matches every record sharing the backupId whose isCloudBackup flag is false. Cloud
            // instances are left out, but the passed record itself is included when it is a
            // non-cloud one.
            var filter = $"{nameof(backupSet.backupId)} eq '{backup.backupId?.Replace("'", "''")}' and {nameof(backupSet.isCloudBackup)} eq false";

            // The storage navigation is expanded so each returned copy carries its fileStorage.
            var expand = new List<string>() {"storage"};

            var backups = await requestService.SearchAllAsync<backupSet>(GraphPath.BackupSets,
                                                                         null,
                                                                         new QueryOption[]
                                                                         {
                                                                             new FilterOption(filter),
                                                                             new ExpandOption(expand.ToArray())
                                                                         });
            return backups;
        }
        
        /// <summary>
        /// Gets the cloud instance of a given backup
        /// </summary>
        /// <param name="backupSetId"></param>
        /// <returns></returns>
        public async Task<backupSet> GetCloudInstanceAsync(string backupSetId)
        {
            // A null or empty identifier short-circuits to null without any request.
            if (string.IsNullOrEmpty(backupSetId))
            {
                return null;
            }

            // Fetches the record by its own entity id, not by backupId, with storage expanded.
            var instance = await requestService.GetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, backupSetId),
                                                                    null,
                                                                    new QueryOption[]
                                                                    {
                                                                        new ExpandOption("storage")
                                                                    });

            // A record that is already the cloud instance is returned as is, which saves the
            // second query.
            if (instance.isCloudBackup)
            {
                return instance;
            }

            // Otherwise the cloud copy is searched by the shared backupId, and null comes back
            // when none exists.
            var filter = $"{nameof(backupSet.backupId)} eq '{instance.backupId?.Replace("'", "''")}' and {nameof(backupSet.isCloudBackup)} eq true";

            return await requestService.SearchFirstAsync<backupSet>(GraphPath.BackupSets,
                                                                    null,
                                                                    new QueryOption[]
                                                                    {
                                                                        new FilterOption(filter),
                                                                        new ExpandOption("storage")
                                                                    });
        }

        /// <summary>
        /// Gets an instance of an <see cref="backupSet"/> present in the specified storage or null
        /// if not found.
        /// </summary>
        /// <param name="backupId">The backup identifier.</param>
        /// <param name="storageId">The ID of the <see cref="fileStorage"/> where searching for the instance.</param>
        /// <returns>The <see cref="backupSet"/>.</returns>
        public async Task<backupSet> GetInstanceAsync(string backupId,
                                                      string storageId)
        {
            // Backup could be in cloud
            var filter = $"{nameof(backupSet.backupId)} eq '{backupId?.Replace("'", "''")}' and {nameof(backupSet.isCloudBackup)} eq true";

            // The cloud instance is tried first, whatever storageId was requested.
            var backup = await requestService.SearchFirstAsync<backupSet>(GraphPath.BackupSets,
                                                                          null,
                                                                          new QueryOption[] { new FilterOption(filter), new ExpandOption("storage") });

            // The cloud hit is kept only when it lives in the requested storage, compared
            // case-insensitively; for example, storageId S1 with a cloud copy in S2 falls through
            // to the exact query below. When no cloud copy exists and storageId is null, both
            // sides are null, Equals returns true, and null is returned without a second query.
            if (!string.Equals(backup?.storageId, storageId, StringComparison.OrdinalIgnoreCase))
            {
                // The second query pins both backupId and storageId, whether the copy there is
                // cloud or not.
                filter = $"{nameof(backupSet.backupId)} eq '{backupId?.Replace("'", "''")}' and {nameof(backupSet.storageId)} eq '{storageId?.Replace("'", "''")}'";
                backup = await requestService.SearchFirstAsync<backupSet>(GraphPath.BackupSets,
                                                                          null,
                                                                          new QueryOption[] { new FilterOption(filter), new ExpandOption("storage") });
            }

            return backup;
        }

        /// <summary>
        /// Asynchronously registers a new <paramref name="backup"/> in a <paramref name="storage"/>.
        /// </summary>
        /// <param name="backup">An <see cref="backupSetMetadata"/>.</param>
        /// <param name="host">The <see cref="managedHost"/> where the backup was created.</param>
        /// <param name="storage">The <see cref="fileStorage"/>.</param>
        /// <param name="passphrase">The copy passphrase.</param>
        /// <returns>The created <see cref="backupSet"/>.</returns>
        public async Task<BackupRegistrationResult> RegisterAsync(backupSetMetadata backupMeta,
                                                                 managedHost host,
                                                                 fileStorage storage,
                                                                 string passphrase)
        {
            // Duplicate guard: a backup already registered in this storage is returned with
            // AlreadyExists set, and nothing is created or locked.
            var existing = await GetStorageCopyAsync(backupMeta.id, storage.id);

            if (existing != null)
            {
                return new BackupRegistrationResult()
                {
                    AlreadyExists = true,
                    Backup = existing
                };
            }

            // Builds the record in memory only; no request is made until CreateBackupAsync.
            var backup = AllocateBackupSet(backupMeta, host, storage, passphrase);

            // The backupSet is created first so its generated id can be linked from the controller
            // records written below.
            var result = await CreateBackupAsync(storage, backup);

            // The forest name comes from the backing-up host's own DC info when present.
            var forestName = backupMeta?.hostInfo?.dcInfo?.forestName;

            if (backupMeta?.controllers?.Any() == true)
            {
                // When controllers are listed, the first controller's forest name is the fallback
                // if the host carries none.
                forestName = backupMeta?.hostInfo?.dcInfo?.forestName ?? backupMeta.controllers.First().forestName;
            }

            if (backupMeta?.controllers?.Any() == true)
            {
                // The lock key includes the forest name, so registrations for the same forest run
                // one at a time while other forests proceed.
                using (await metaLock.LockAsync($"fr_meta_{forestName}"))
                {
                    // replication is passed as true, so the clearing of earlier snapshots'
                    // lastSnapshot flag is not run from here.
                    await RegisterPersistentControllerAsync(backupMeta, result.id, forestName, true);
                }
            }

            return new BackupRegistrationResult()
            {
                AlreadyExists = false,
                Backup = result
            };
        }

        /// <summary>
        /// Asynchronously registers a new <paramref name="targetMeta"/> in a <paramref name="storage"/>
        /// with metadata of <paramref name="sourcebackup"/>.
        /// </summary>
        /// <param name="sourcebackup">The <see cref="backupSet"/> from an existing storage to copy
        /// information from.
        /// </param>
        /// <param name="targetMeta">The <see cref="backupSetMetadata"/> retrieved from the new
        /// <paramref name="storage"/> to register. Set to <c>null</c> if backup was deleted.
        /// </param>
        /// <param name="storage">The <see cref="fileStorage"/>.</param>
        /// <returns>The created <see cref="backupSet"/>.</returns>
        public async Task<BackupRegistrationResult> RegisterCopyAsync(backupSet sourcebackup,
                                                                     backupSetMetadata targetMeta,
                                                                     fileStorage storage)
        {
            // Same duplicate guard as RegisterAsync, keyed on the source's backupId and the target
            // storage.
            var backupExisting = await GetStorageCopyAsync(sourcebackup.backupId, storage.id);

            if (backupExisting != null)
            {
                return new BackupRegistrationResult()
                {
                    AlreadyExists = true,
                    Backup = backupExisting
                };
            }

            logger.Info($"Registering backup copy {sourcebackup.backupId}. Location: {sourcebackup.location}. Host: {sourcebackup.hostName} Time: {sourcebackup.backupDateTime}");

            // The new record is built from the clone of the source; only the storage-related
            // fields, location and metadata are overwritten below.
            var copy = sourcebackup.Clone<backupSet>();

            // Create new entity
            copy.Remove(nameof(entity.id));

            // Storage fields are re-pointed to the target storage; cloudStorage is read as a loose
            // property of the storage object.
            copy.storageId = storage.id;
            copy.storageType = storage.type;
            copy.isTemporary = storage.temporary;
            copy.isCloudBackup = storage.Get<bool>("cloudStorage");
            // A null targetMeta leaves location null.
            copy.location = targetMeta?.location;

            // Only fresh metadata from the target replaces the payload. It is JSON-serialized,
            // then compressed, and the uncompressed metadata field is cleared. Without targetMeta
            // the cloned metadata is left untouched.
            if (targetMeta != null)
            {
                copy.compressedMetadata = await compressionService.CompressAsync(serializer.Serialize(targetMeta));
                copy.metadata = null;
            }

            // Reports progress and creates the record; the returned id is what the controller
            // records link to.
            var createdBackup = await CreateBackupAsync(storage, copy);

            logger.Info($"Registered backup copy {createdBackup.backupId}. Location: {createdBackup.location}. Host: {createdBackup.hostName} Time: {createdBackup.backupDateTime}");

            // Controller records are written only when the target metadata lists controllers, so a
            // null targetMeta skips this step.
            if (targetMeta?.controllers?.Any() == true)
            {
                // Host DC info wins over the first controller's forest name.
                var forestName = targetMeta?.hostInfo?.dcInfo?.forestName ?? targetMeta.controllers?.First().forestName;

                using (await metaLock.LockAsync($"fr_meta_{forestName}"))
                {
                    await RegisterPersistentControllerAsync(targetMeta, createdBackup.id, forestName, true);
                }
            }

            return new BackupRegistrationResult()
            {
                AlreadyExists = false,
                Backup = createdBackup
            };
        }

        /// <summary>
        /// Deletes the backups for the specified storage.
        /// </summary>
        /// <param name="storageId">The <see cref="fileStorage"/> identifier.</param>
        public async Task DeleteBackupsAsync(string storageId)
        {
            // Reads the storage's backupSets navigation and selects only objectPath and
            // objectName, which is all the delete loop needs.
            var backups = await requestService.SearchAllAsync<backupSet>(GraphPath.Build(GraphPath.Storages, storageId, "backupSets"),
                                                                         new string[] { nameof(entity.objectPath), nameof(entity.objectName) });

            foreach (var backup in backups)
            {
                logger.Info($"Deleting backup {backup.objectPath}");

                // Deletion is per item and best effort. A failed TryDeleteAsync is logged and the
                // loop moves on, so one record that cannot be deleted does not stop the rest.
                if (!await requestService.TryDeleteAsync(backup.objectPath))
                {
                    logger.Info($"Failed to delete backup {backup.objectName}");
                }
            }
        }

        /// <summary>
        /// Unregisters a backup from the service.
        /// </summary>
        /// <param name="backupId">The backup set ID.</param>
        public async Task UnregisterBackupAsync(string backupId)
        {
            // A null or empty id returns without any request.
            if (string.IsNullOrEmpty(backupId))
            {
                return;
            }

            // Controller records are looked up by a name equal to backupId; see
            // GetBackupMetaAsync.
            var meta = await GetBackupMetaAsync(backupId);

            // Backup already gone
            if (meta is null || !meta.Any())
            {
                return;
            }

            // Ids collected here are deleted together in one batch at the end.
            var dcIds = new List<string>();

            foreach (var dc in meta)
            {
                // Only a record flagged lastSnapshot needs its flag handed to another record
                // before it is removed.
                if (dc.lastSnapshot)
                {
                    // Update secondary last backup snapshot
                    var filter = $"{nameof(persistentDomainController.name)} eq '{dc.GetName()?.Replace("'", "''")}' and {nameof(entity.id)} ne '{dc.id?.Replace("'", "''")}'";

                    // Candidates with the same name but a different id are ordered by
                    // collectionDateTime, and SearchFirstAsync takes the first one in that
                    // ordering.
                    var orderBy = new OrderOption(nameof(persistentDomainController.collectionDateTime), false);

                    var options = new QueryOption[]
                    {
                        new FilterOption(filter),
                        orderBy
                    };

                    try
                    {
                        var otherDC = await requestService.SearchFirstAsync<persistentDomainController>(GraphPath.BackupControllers,
                                                                                                        null,
                                                                                                        options);

                        // There is no other DC
                        if (otherDC is null)
                        { 
                            // continue skips the Add below, so a lastSnapshot record with no peer
                            // is kept rather than deleted.
                            continue;
                        }

                        // The update body carries only lastSnapshot = true, so no other field of
                        // the peer record is set.
                        var snapshot = new persistentDomainController() { lastSnapshot = true };

                        await requestService.UpdateAsync(GraphPath.Build(GraphPath.BackupControllers, otherDC.id),
                                                         snapshot,
                                                         true);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to update last persistent DC {dc}", ex);
                        // On failure the record is likewise left out of the batch, and the warning
                        // carries the exception.
                        continue;
                    }
                }

                dcIds.Add(dc.id);
            }

            // The batch call is skipped when every record was left out or none qualified.
            if (dcIds.Any())
            {
                await requestService.BatchDeleteAsync(GraphPath.BackupControllers, dcIds);
            }
        }

        /// <summary>
        /// Gets metadata for a given backup ID
        /// </summary>
        /// <param name="backupId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<persistentDomainController>> GetBackupMetaAsync(string backupId)
        {
            // Matches on the name field, escaping single quotes as the other filters do; every
            // match is returned through SearchAllAsync.
            var filter = $"{nameof(persistentDomainController.name)} eq '{backupId?.Replace("'", "''")}'";
            var filterMeta = new FilterOption(filter);

            return await requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers,
                                                                                   null,
                                                                                   new QueryOption[] { filterMeta });
        }

        /// <summary>
        /// Upserts the forest record and creates one persistentDomainController per controller in
        /// backupMeta, each linked to backupSetId. Both callers hold the fr_meta lock for
        /// forestName and check that controllers is non-empty. backupMeta.backupDateTime must have
        /// a value, because .Value throws InvalidOperationException otherwise, before any request
        /// is made.
        /// </summary>
        private async Task RegisterPersistentControllerAsync(backupSetMetadata backupMeta,
                                                             string backupSetId,
                                                             string forestName,
                                                             bool replication)
        {
            // Remove others Oks
            var filter = $"{nameof(persistentDomainController.name)} eq '{backupMeta.id?.Replace("'", "''")}' and {nameof(persistentDomainController.collectionDateTime)} lt {backupMeta.backupDateTime.Value:yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz}";

            // The filter above selects records named after backupMeta.id that were collected
            // strictly before this backup's time. The escaped colons emit literal colons in the
            // timestamp, which includes its offset.
            var options = new QueryOption[]
            {
                new FilterOption(filter),
                new OrderOption(nameof(persistentDomainController.collectionDateTime), false)
            };

            // The forest record is upserted before any controller record is written.
            await RegisterForestAsync(backupMeta);

            var previousSnapshots = await requestService.SearchAllAsync<persistentDomainController>(GraphPath.BackupControllers,
                                                                                                    null,
                                                                                                    options);
            // Earlier snapshots are cleared only when replication is false; RegisterAsync and
            // RegisterCopyAsync both pass true.
            if (previousSnapshots?.Any() == true && !replication)
            {
                // The body sets only lastSnapshot = false and is shared by every batch item.
                var clear = new persistentDomainController()
                {
                    lastSnapshot = false
                };

                // FR Controllers
                var previousDCs = previousSnapshots.Where(i => i.collectionDateTime < backupMeta.backupDateTime)
                                                   .Select(l => new BatchUpdateItem()
                                                   {
                                                       Id = l.GetId(),
                                                       Values = clear
                                                   });

                // The Where repeats the server filter's time check, so only strictly older records
                // get the cleared flag, all in one batch request.
                await requestService.BatchUpdateAsync(GraphPath.BackupControllers,
                                                      previousDCs);
            }

            // One persistent record is created per controller. All of them share this backup's
            // time and set ID.
            foreach (var controller in backupMeta.controllers)
            {
                // From controlller itself
                var controllerBackup = controller.dcInfo ?? new domainControllerMetadata();

                // Each record is named after the forest, stamped with this backup's time and
                // flagged as the latest snapshot. DC details prefer the controller's dcInfo, and
                // an empty metadata object stands in when it is absent, so those fields stay null.
                // isDNS follows the same partition-prefix rule as AllocateBackupSet.
                var dcBackupMeta = new persistentDomainController()
                {
                    name = forestName,
                    collectionDateTime = backupMeta.backupDateTime.Value,
                    lastSnapshot = true,

                    backupSetId = backupSetId,
                    osVersion = controllerBackup.osVersion ?? controller.osVersion,
                    osName = controllerBackup.osName,
                    ipAddress = controllerBackup.ipAddress,
                    invocationId = controllerBackup.invocationId,
                    siteName = controllerBackup.siteName,
                    computerDistinguishedName = controllerBackup.computerDistinguishedName,
                    domainName = controller.domainName,
                    forestName = controller.forestName,
                    isGC = controllerBackup.isGC,
                    isRODC = controllerBackup.isRODC,
                    isDNS = controllerBackup.partitions?.Any(b => b.StartsWith("DC=DomainDNSZones", StringComparison.OrdinalIgnoreCase)
                                                    || b.StartsWith("DC=ForestDNSZones", StringComparison.OrdinalIgnoreCase)) ?? false,
                    fsmoRoles = Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.FsmoRoleNames.ToNames(controllerBackup.fsmoRoles),

                    hostInfo = controller
                };

                // Records are created one request at a time, so a failure partway through leaves
                // the earlier ones in place.
                await requestService.CreateAsync(GraphPath.BackupControllers,
                                                 dcBackupMeta);
            }
        }

        /// <summary>
        /// Creates the forest record, or on an HTTP 409 Conflict finds the stored forest of that
        /// name, merges forestMeta into it and updates it. Either way it returns the resulting
        /// forest.
        /// </summary>
        private async Task<persistentForest> RegisterForestAsync(backupSetMetadata backupMeta)
        {
            // The name comes from the host's DC info, falling back to the first controller's
            // forest; a missing backupDateTime becomes default(DateTime).
            var forestMeta = new persistentForest
            {
                name = backupMeta.hostInfo?.dcInfo?.forestName ?? backupMeta.controllers.FirstOrDefault()?.forestName,
                collectionDateTime = backupMeta.backupDateTime ?? default,
            };

            // Forest
            try
            {
                return await requestService.CreateAsync<persistentForest>(GraphPath.BackupForests,
                                                        forestMeta);
            }
            catch (Exception ex) when (ex.GetStatusCode() == HttpStatusCode.Conflict)
            {
                // A conflict means a forest of this name is already stored, so it is fetched by
                // name for the update.
                var options = new QueryOption[]
                {
                    new FilterOption($"{nameof(persistentForest.name)} eq '{forestMeta.name?.Replace("'", "''")}'")
                };

                var forests = await requestService.SearchAllAsync<persistentForest>(GraphPath.BackupForests,
                                                                                    null,
                                                                                    options);
                var existing = forests.FirstOrDefault();

                // If the conflict cannot be matched to a stored record, throw; rethrows the
                // original exception with its stack trace intact.
                if (existing is null)
                {
                    throw;
                }

                existing.Merge(forestMeta);
                // id is removed so the body does not carry the key, which is already in the path.
                existing.Remove(nameof(persistentForest.id));

                // The update targets the existing id in the path, and the merged record is
                // returned.
                await requestService.UpdateAsync(GraphPath.Build(GraphPath.BackupForests, existing.id),
                                                 existing);

                return existing;
            }
        }

        /// <summary>
        /// Reports progress through the current execution context when it has a message sink, then
        /// creates the record. It returns the created record, whose id callers link to.
        /// </summary>
        private async Task<backupSet> CreateBackupAsync(fileStorage storage,
                                                        backupSet backup)
        {
            // Get() or its Messages may be null; reporting is then skipped and creation still
            // proceeds.
            var messages = contextService.Get()?.Messages;

            if (messages is not null)
            {
                // The host falls back to hostId when hostName is missing, and a null size is shown
                // as 0 formatted.
                await messages.ReportAsync(storage,
                                           Messages.StorageMgmt_RegisteringBackup,
                                           backup.name,
                                           backup.hostName ?? backup.hostId,
                                           (backup.size ?? 0).FormatSize(),
                                           backup.location);
            }

            var createdBackup = await requestService.CreateAsync<backupSet>(GraphPath.BackupSets,
                                                                 backup);

            logger.Info($"Registered backup {createdBackup.backupId}. Location: {createdBackup.location}. Host: {createdBackup.hostName} Time: {createdBackup.backupDateTime}");

            return createdBackup;
        }

        /// <summary>
        /// Builds an unsaved backupSet from the agent-reported metadata, the host and the storage.
        /// backupMeta must be non-null, since its members are read directly below. host may be
        /// null, in which case agentId and the metadata's hostName stand in.
        /// </summary>
        private backupSet AllocateBackupSet(backupSetMetadata backupMeta,
                                            managedHost host,
                                            GraphObject storage,
                                            string passphrase)
        {
            var hostId = host?.id ?? backupMeta?.agentId;
            var hostName = host?.name ?? backupMeta.hostName;
            // The partitions feed both the stored list and the isDNS flag.
            var partitions = backupMeta?.hostInfo?.dcInfo?.partitions;

            // name is the last segment of location; for example, backups/set1 gives set1. The full
            // metadata is JSON-serialized and compressed synchronously. The storage type,
            // temporary and cloudStorage flags are read from the storage's properties. Domain and
            // forest prefer the DC info over the host. isDNS is true when any partition starts
            // with DC=DomainDNSZones or DC=ForestDNSZones, case-insensitively, and false when
            // partitions is null.
            var item = new backupSet()
            {
                name = Path.GetFileName(backupMeta.location),

                backupDateTime = backupMeta.backupDateTime,
                completionDateTime = backupMeta.completionDateTime,
                compressedMetadata = compressionService.Compress(serializer.Serialize(backupMeta)),

                size = backupMeta.size,
                hostName = hostName,

                location = backupMeta.location,
                components = backupMeta.components,
                type = backupMeta.type,
                agentId = backupMeta.agentId,

                // Back reference from storage registration
                storageId = storage.GetId(),

                backupId = backupMeta.id,
                hostId = hostId,

                storageType = storage.Get<storageType>(nameof(managedStorage.type)),
                isTemporary = storage.Get<bool>(nameof(fileStorage.temporary)),
                isCloudBackup = storage.Get<bool>("cloudStorage"),

                domainName = backupMeta.hostInfo?.dcInfo?.domainName ?? host?.domain,
                forestName = backupMeta.hostInfo?.dcInfo?.forestName ?? host?.forest,
                osVersion = backupMeta.osVersion ?? backupMeta.hostInfo?.osVersion,
                agentVersion = backupMeta.agentVersion,

                partitions = partitions,
                isDNS = partitions?.Any(b => b.StartsWith("DC=DomainDNSZones", StringComparison.OrdinalIgnoreCase)
                                         || b.StartsWith("DC=ForestDNSZones", StringComparison.OrdinalIgnoreCase)) ?? false,
                isEncrypted = backupMeta.isEncrypted,
                passphrase = passphrase
            };

            return item;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Info is used for registrations and deletions, Warn for failed snapshot hand-offs.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Every read and write to the graph store goes through this service.
        /// </summary>
        private readonly IRequestService requestService;
        /// <summary>
        /// Serializes backupSetMetadata to JSON before compression.
        /// </summary>
        private readonly IJsonSerializer serializer;
        /// <summary>
        /// Named lock keyed per forest, as fr_meta_ followed by the forest name.
        /// </summary>
        private readonly INamedLocker metaLock;
        private readonly ConcurrentDictionary<string, persistentForest> forests;
        /// <summary>
        /// Source of the per-call execution context whose Messages receive the progress reports.
        /// </summary>
        private readonly IExecutionContextService contextService;
        /// <summary>
        /// Compresses the serialized metadata stored in backupSet.compressedMetadata.
        /// </summary>
        private readonly ICompressionService compressionService;

        #endregion
    }
}
