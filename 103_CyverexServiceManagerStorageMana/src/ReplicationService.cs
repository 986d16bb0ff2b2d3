using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using backupSetMetadata = Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery.backupSetMetadata;

namespace Cyverex.ServiceManager.Storage.Management;

/// <summary>
/// Copies a backup set, its image and the ".frmeta" file beside it, into the location of another
/// storage and registers the copy there. A copy already registered on that storage is returned
/// as it is.
/// </summary>
public class ReplicationService : IReplicationService
{
    private const string metaExtension = ".frmeta";
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly IBackupSetService backupSetService;
    private readonly INetworkStorageService networkStorageService;
    private readonly IJsonSerializer jsonSerializer;

    public ReplicationService(ILog logger, IRequestService requestService, IBackupSetService backupSetService,
        INetworkStorageService networkStorageService, IJsonSerializer jsonSerializer)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.backupSetService = backupSetService;
        this.networkStorageService = networkStorageService;
        this.jsonSerializer = jsonSerializer;
    }

    public async Task<backupSet> ReplicateBackupAsync(string backupSetId, string storageId, CancellationToken token)
    {
        var source = await requestService.GetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, backupSetId));
        var existing = await backupSetService.GetStorageCopyAsync(source.backupId, storageId);
        if (existing != null)
        {
            return existing;
        }

        var target = await requestService.GetAsync<fileStorage>(GraphPath.Build(GraphPath.Storages, storageId));
        var sourceClient = await networkStorageService.GetStorageClientAsync(source.storageId, null);
        var targetClient = await networkStorageService.GetStorageClientAsync(storageId, null);

        var targetPath = PathUtils.PathCombine(target.location, Path.GetFileName(source.location));
        logger.Info($"Replicating backup {source.backupId} from {source.location} to {targetPath}");

        await using (var image = await sourceClient.OpenSourceStreamAsync(source.location))
        {
            await targetClient.CopyStreamAsync(image, targetPath, token);
        }

        var metaText = await sourceClient.ReadTextFileAsync(Path.ChangeExtension(source.location, metaExtension));
        var targetMeta = metaText != null ? jsonSerializer.Deserialize<backupSetMetadata>(metaText) : new backupSetMetadata();
        targetMeta.location = targetPath;
        await targetClient.WriteTextFileAsync(Path.ChangeExtension(targetPath, metaExtension), jsonSerializer.Serialize(targetMeta));

        var result = await backupSetService.RegisterCopyAsync(source, targetMeta, target);
        return result.Backup;
    }
}
