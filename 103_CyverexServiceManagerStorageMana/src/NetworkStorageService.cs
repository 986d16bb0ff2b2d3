/*
 * Manages network-share storage for backups. A location path is validated and normalized, a
 * password credential is validated or swapped for a matching stored one, and the target folder is
 * checked through a storage client before the storage entity is persisted through the request
 * service. Storage folders and catalog subfolders carry JSON metadata files
 * (daltator.storage.json, daltator.catalog.json). These files tie a folder to one storage id and
 * let backups found on the share be registered again. The create, modify and read hooks adjust
 * entities passing through the request pipeline. Registration scans catalog folders for .frmeta
 * files beside .vhdx images, creates missing managed hosts and batch-creates backup sets in groups
 * of 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Service.Contracts;
using IExecutionContextService = Cyverex.ServiceManager.Service.Contracts.IExecutionContextService;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Storage.Management.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Errors = Cyverex.ServiceManager.Resources.Errors;
using Messages = Cyverex.ServiceManager.Resources.Messages;

namespace Cyverex.ServiceManager.Storage.Management;

public class NetworkStorageService : INetworkStorageService
{
    /// <summary>
    /// Attribute names that make PreReadAsync refresh the stored size before a read, when they are
    /// requested explicitly or through an all-attributes read.
    /// </summary>
    private readonly string[] mediaProps = {nameof(networkStorage.capacity), nameof(networkStorage.freeSpace)};
    /// <summary>
    /// Extension of the per-backup metadata file kept next to each image. DeleteBackupAsync removes
    /// it together with the image, and EnumAndUpdateBackupsAsync lists files by it.
    /// </summary>
    private const string metaExtension = ".frmeta";
    private readonly ILog logger;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly IJsonSerializer jsonSerializer;
    private readonly IRequestService requestService;
    private readonly IBackupSetService backupSetService;
    private readonly IExecutionContextService contextService;
    private readonly INamedLocker namedLocker;
    /// <summary>
    /// Builds SMB clients, keyed by the client type name, from an account name and password.
    /// </summary>
    private readonly IFactory<IStorageClient> _shareClientFactory;
    private readonly ICloudDeploymentService _cloudDeploymentService;

    public NetworkStorageService(
        ILog logger,
        ICloudDeploymentService cloudDeploymentService,
        IDatabaseMetadata databaseMetadata,
        IJsonSerializer jsonSerializer, 
        IRequestService requestService,
        IBackupSetService backupSetService,
        IExecutionContextService contextService,
        IFactory<IStorageClient> shareClientFactory,
        INamedLocker namedLocker)
    {
        this.logger = logger;
        this.jsonSerializer = jsonSerializer;
        this.requestService = requestService;
        this.databaseMetadata = databaseMetadata;
        this.backupSetService = backupSetService;
        this.namedLocker = namedLocker;
        this.contextService = contextService;
        _shareClientFactory = shareClientFactory;
        _cloudDeploymentService = cloudDeploymentService;
    }

    /// <summary>
    /// When name is null, the raw location is used in the duplicate-path error and the normalized
    /// location becomes the name. For example, name null and location "\\srv\share\" give the name
    /// "\\srv\share".
    /// </summary>
    public async Task<networkStorage> CreateStorageAsync(string name, string location, string account, string password, bool attach, bool temporary)
    {
        location = await ValidateLocationAsync(name ?? location, location);
        if (name == null)
        {
            name = location;
        }
        // Taken from the normalized location, so it is null for non-UNC locations such as URLs.
        var locationHost = GetLocationHost(location);
        var credential = new passwordCredential
        {
            name = account,
            password = password,
            type = credentialType.networkStorage
        };

        // Azure file share locations are flagged as cloud storage using the web API, which makes
        // GetStorageClientAsync pick the cloud deployment client.
        var isAzure = IsAzureLocation(location);
        var useWebApi = isAzure;
        // May return an already persisted credential with the same name and password, so the new
        // storage references it instead of a new credential object.
        credential = await ValidateCredentialAsync(credential);

        var storage = new networkStorage
        {
            name = name,
            location = location,
            cloudStorage = isAzure,
            type = storageType.network,
            path = location,
            credential = credential,
            serverName = locationHost,
            temporary = temporary,
            useWebApi = useWebApi
        };

        var client = await GetStorageClientAsync(storage);
        await CreateStorageAsync(storage, client, attach);

        return storage;
    }

    /// <summary>
    /// Reads the share size, checks the folder's storage metadata and persists the entity. When
    /// attaching to a folder that already holds metadata, it also registers the backups found there
    /// and rewrites the metadata with the storage's current name and id. Without attach, metadata
    /// in the folder makes ValidateMediaStorageAsync throw before anything is persisted.
    /// </summary>
    public async Task CreateStorageAsync(fileStorage storage, IStorageClient client, bool attach)
    {
        var size = await client.GetSizeAsync(storage.location);

        var meta = await ValidateMediaStorageAsync(client, storage.location, attach);
        // Taking the id recorded in the folder's metadata lets an attached storage keep the
        // identity its existing files refer to. With no metadata the id stays null, and the create
        // call below leaves the id to the persisted result.
        storage.id = meta?.id;

        if (size != null)
        {
            storage.capacity = size.Capacity;
            storage.freeSpace = size.FreeSpace;
        }

        logger.Info($"Creating storage {storage.name}. Location: {storage.location} Capacity: {size?.Capacity}");
        // The skip-validation option matters because PreCreateAsync treats a network storage
        // request that carries it as already validated. That avoids checking the location,
        // credential and folder a second time.
        var storageCreated = await requestService.CreateAsync<fileStorage>(GraphPath.Storages, storage,
            ExecutionFlow.Default, RequestExtension.CreateSkipValidationOptions());
        // Copies values from the persisted entity, such as its id, back into the caller's object
        // before backups are registered against that id.
        storage.Merge(storageCreated);

        if (attach && meta != null)
        {
            // A registration failure is only logged. The storage still counts as created, and its
            // metadata is still rewritten below.
            try
            {
                await RegisterBackupsAsync(storage.id);
            }
            catch (Exception e)
            {
                logger.Warn("Failed to register backups. Storage: " + storage.location, e);
            }

            await CreateStorageMetadataAsync(client, storage.location, storage.name, storage.id);
        }
    }

    /// <summary>
    /// Falls back to the credential stored on the entity. The cloud deployment client is used when
    /// the object type is not the network storage type, when the entity is cloud storage with the
    /// web API, or when the path is an Azure file share. Every other case gets an SMB client built
    /// from the credential's name and password.
    /// </summary>
    private Task<IStorageClient> GetStorageClientAsync(networkStorage storage, passwordCredential credentials = null)
    {
        if (credentials == null)
        {
            credentials = storage.credential;
        }

        if (storage.objectType != "cyverex.graph.networkStorage" ||
            ((storage.cloudStorage && storage.useWebApi) || IsAzureLocation(storage.path)))
        {
            return _cloudDeploymentService.GetStorageClientAsync(storage, credentials);
        }

        return Task.FromResult(_shareClientFactory.CreateInstance(storageClientType.Smb.ToString(), credentials?.name, credentials?.password));
    }
    
    /// <summary>
    /// Loads the persisted storage non-silently, so a missing storage surfaces as the request
    /// service's error. It then builds a client with the supplied credentials instead of the stored
    /// ones.
    /// </summary>
    public async Task<IStorageClient> GetStorageClientAsync(string storageId, passwordCredential credentials)
    {
        var persisted = await GetStorageAsync(storageId, false);
        return await GetStorageClientAsync(persisted.Storage, credentials);
    }

    /// <summary>
    /// After a storage entity is created, this makes sure its folder exists and holds storage
    /// metadata carrying the new id. The credential comes from the response, then the request, then
    /// the stored credential. AllocateMediaStorageAsync throws a conflict when the folder's
    /// metadata belongs to a different storage id.
    /// </summary>
    public async Task PostCreateAsync(CreateRequest request)
    {
        var storageRequest = request.Item;
        var storageResponse = request.CreatedEntity;
        var locationPath = storageResponse.Get<string>(nameof(networkStorage.path));

        if (!string.IsNullOrEmpty(locationPath))
        {
            var credential = storageResponse.Get<passwordCredential>(nameof(networkStorage.credential)) ??
                             storageRequest.Get<passwordCredential>(nameof(networkStorage.credential));

            if (credential == null)
            {
                credential = await GetCredentialAsync(storageResponse.GetId());
            }

            var client = await GetStorageClientAsync(storageResponse.ToDerivedType<networkStorage>(), credential);
            await AllocateMediaStorageAsync(client, locationPath, storageResponse.GetName(), storageResponse.GetId());
        }
    }
    
    /// <summary>
    /// Only network storage requests with the skip-validation option count as validated. All others
    /// get the location, credential and folder checks. Either way the entity gets its server name
    /// (when empty), its location copied from the path as supplied, the network type and, when the
    /// share reports a size, its capacity and free space.
    /// </summary>
    public async Task PreCreateAsync(CreateRequest request)
    {
        var storage = request.Item;
        var validated = storage is networkStorage && request.IsSkippedValidation();
        var locationPath = storage.Get<string>(nameof(networkStorage.path));

        if (!validated)
        {
            await ValidateLocationAsync(storage.GetName(), locationPath);
        }

        var locationHost = GetLocationHost(locationPath);

        var credential = storage.Get<passwordCredential>(nameof(networkStorage.credential));
        if (!validated && credential != null)
        {
            storage.Set(nameof(networkStorage.credential), await ValidateCredentialAsync(credential));
        }

        var client = await GetStorageClientAsync(storage.ToDerivedType<networkStorage>());
        // Read before the folder validation. A null size leaves capacity and free space unset.
        var size = await client.GetSizeAsync(locationPath);

        if (!validated)
        {
            await ValidateMediaStorageAsync(client, locationPath);
        }

        if (string.IsNullOrEmpty(storage.Get<string>(nameof(networkStorage.serverName))))
        {
            storage.Set(nameof(networkStorage.serverName), locationHost);
        }

        storage.Set(nameof(networkStorage.location), locationPath);
        storage.Set(nameof(networkStorage.type), storageType.network);

        if (size != null)
        {
            storage.Set(nameof(networkStorage.capacity), size.Capacity);
            storage.Set(nameof(networkStorage.freeSpace), size.FreeSpace);
        }
    }

    /// <summary>
    /// Runs only when the update changes the path or the credential. The half not supplied is taken
    /// from the persisted storage, so the folder check always uses a full path and credential pair.
    /// </summary>
    public async Task PreModifyAsync(UpdateEntityRequest update)
    {
        var storage = update.Item;
        var location = storage.Get<string>(nameof(networkStorage.path));
        var credential = storage.Get<passwordCredential>(nameof(networkStorage.credential));

        if (location != null || credential != null)
        {
            if (credential != null)
            {
                credential = await ValidateCredentialAsync(credential);
            }

            // Silent lookup, so a missing storage yields null instead of an error.
            var persisted = await GetStorageAsync(update.Path.LastKey, true);
            if (location == null || credential == null)
            {
                if (persisted?.Storage != null)
                {
                    if (location == null)
                    {
                        location = persisted.Storage.Get<string>(nameof(networkStorage.path));
                    }

                    if (credential == null)
                    {
                        credential = persisted.Credential;
                    }
                }
            }

            var client = await GetStorageClientAsync(persisted.Storage, credential);
            // Passing the storage's own id lets a folder already tagged with this storage's
            // metadata pass the busy check.
            await ValidateMediaStorageAsync(client, location, false, update.Path.LastKey);
            // Keeps location in step with the path that was just validated.
            storage.Set(nameof(networkStorage.location), location);
        }
    }

    public Task PostModifyAsync(UpdateEntityRequest update)
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Size is refreshed only for top-level reads of a single instance that ask for capacity or
    /// free space. UpdateStoredSizeAsync logs its own failures, so the read still proceeds when the
    /// share cannot be reached.
    /// </summary>
    public Task PreReadAsync(ReadRequest request)
    {
        if (request.ParentRequest == null && 
            request.Path.IsInstance && 
            request.Attributes.IsAllOrSelectedAnyOf(mediaProps))
        {
            return UpdateStoredSizeAsync(request.Path.LastKey);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// usedSpace is not stored. It is computed on each read as the sum of the storage's backup set
    /// sizes. If that fails, the attribute is left unset and a warning is logged.
    /// </summary>
    public async Task PostReadAsync(GetObjectRequest request)
    {
        var entity = request.GetResponse().Item;
        if (request.Attributes.IsAllOrSelectedAnyOf(nameof(managedStorage.usedSpace)))
        {
            try
            {
                var usedSize = await GetUsedSizeAsync(request.Path.LastKey);
                entity.Set(nameof(managedStorage.usedSpace), usedSize);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to get used storage size {entity}", e);
            }
        }
    }
    
    /// <summary>
    /// Searches every domain controllers backup job with its storages expanded, and throws on the
    /// first job that references this storage unless removeRefs is true. Backups are deleted before
    /// the storage entity itself.
    /// </summary>
    public async Task DeleteAsync(string storageId, bool removeRefs, bool deleteBackups)
    {
        var storage = await requestService.GetAsync<fileStorage>(GraphPath.Build(GraphPath.Storages, storageId));
        logger.Info($"Deleting network storage {storage}");

        var restOptions = new[] { new ExpandOption("controllers", "storages") };
        var jobsSearchTask = requestService.SearchAllAsync<domainControllersBackupJob>(
            GraphPath.Build(GraphPath.Jobs, "cyverex.graph.domainControllersBackupJob"), 
            options: restOptions);
        
        foreach (var backupJob in await jobsSearchTask)
        {
            var storageRef = backupJob.storages?.FindById(storageId);
            if (storageRef != null && !removeRefs)
            {
                throw new BadRequestException(string.Format(Errors.StorageMgmt_NetworkStoragePlanRefExists, storage.GetName(), backupJob.GetName()));
            }
        }

        if (deleteBackups)
        {
            await backupSetService.DeleteBackupsAsync(storageId);
        }
        
        await requestService.DeleteAsync(storage.objectPath);
    }

    /// <summary>
    /// Registered holds only backups not already stored, matched by location. Deleted holds the
    /// stored backup sets of this storage whose id is absent from the registration results, and
    /// those are removed in one batch delete.
    /// </summary>
    public async Task<BackupSyncResult> SyncBackupsAsync(string storageId, string hostId = null)
    {
        var result = new BackupSyncResult();

        var registrationResult = await RegisterBackupsAsync(storageId, hostId);
        result.Registered = registrationResult.Where(b => !b.AlreadyExists).Select(b => b.Backup).ToArray();

        var backupSetsTask = requestService.SearchAllAsync<backupSet>(GraphPath.Build(GraphPath.Storages, storageId, "backupSets"));
        var missing = (await backupSetsTask).Where(b => registrationResult
            .Select(c => c.Backup).FindById(b.GetId()) == null).ToArray();
        
        if (missing.Any())
        {
            logger.Warn($"Unregistering missing backups. Storage: {storageId} Count: {missing.Length}");
            await requestService.BatchDeleteAsync(
                GraphPath.BackupSets, missing.Select(b => b.GetId()).ToArray()!);
        }

        result.Deleted = missing;
        return result;
    }

    /// <summary>
    /// Before handing out a location, the storage folder must carry metadata for this storage id,
    /// or a conflict is thrown. A catalog folder for the initiator is created inside it. The
    /// returned account gets an "azure\" prefix for Azure shares and the key is the stored
    /// password.
    /// </summary>
    public async Task<storageLocation> AcquireAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
    {
        var perisistedStorage = await GetStorageAsync(storageId, false);
        var storagePath = perisistedStorage.Storage.Get<string>(nameof(networkStorage.path));
        if (string.IsNullOrEmpty(storagePath))
            throw new NotFoundException(Resources.Errors.StorageMgmt_StorageNotFound);
        
        var client = await GetStorageClientAsync(perisistedStorage.Storage, perisistedStorage.Credential);
        // The initiator id becomes the catalog id and the initiator type becomes the catalog name,
        // giving a folder such as "0f8fad5b-d9cb-469f-a165-70867728950e [dc]".
        var catalogPath = await AllocateMediaCatalogAsync(
            client, storagePath, perisistedStorage.Storage.name, perisistedStorage.Storage.id, 
            inititatorType, inititatorId);

        return new storageLocation
        {
            id = Guid.NewGuid().ToString(),
            account = GetLocationAccount(perisistedStorage?.Credential?.name, storagePath),
            key = perisistedStorage?.Credential?.password,
            path = catalogPath
        };
    }

    /// <summary>
    /// Same account mapping as AcquireAsync, but the share is not touched. Account and key are null
    /// when the storage has no stored credential.
    /// </summary>
    public async Task<storageCredentials> GetCredentialsAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
    {
        var perisistedStorage = await GetStorageAsync(storageId, false);
        var credential = perisistedStorage?.Credential;
        return new storageCredentials
        {
            id = Guid.NewGuid().ToString(),
            account = credential != null
                ? GetLocationAccount(credential.name, perisistedStorage.Storage.location)
                : null,
            key = credential?.password
        };
    }

    /// <summary>
    /// Does nothing for backups without a storage id or whose storage cannot be found. Otherwise it
    /// reports a progress message when the execution context has a message sink, removes the image
    /// and its metadata file, and refreshes the stored size.
    /// </summary>
    public async Task DeleteBackupAsync(backupSet backup)
    {
        if (string.IsNullOrEmpty(backup?.storageId))
        {
            return;
        }

        var persisted = await GetStorageAsync(backup?.storageId, true, ExecutionFlow.Default);
        if (persisted != null)
        {
            var actionMessages = contextService.Get()?.Messages;
            if (actionMessages != null)
            {
                await actionMessages.ReportAsync(
                    persisted.Storage,
                    Messages.StorageMgmt_RemovingBackupMedia,
                    backup.name, backup.size.GetValueOrDefault().FormatSize(), backup.location
                );
            }

            var client = await GetStorageClientAsync(persisted.Storage, persisted.Credential);
            await DeleteBackupAsync(client, backup);
            await UpdateStoredSizeAsync(backup?.storageId);
        }
    }

    /// <summary>
    /// Backups without an explicit storage type are marked as network backups. The stored size is
    /// then refreshed to include the new image.
    /// </summary>
    public async Task CreateBackupAsync(backupSet backup)
    {
        if (!backup.IsValueSet(nameof(backup.storageType)))
        {
            backup.Set(nameof(backup.storageType), storageType.network);
        }

        await UpdateStoredSizeAsync(backup?.storageId);
    }

    public Task ReleaseAsync(string locationId)
    {
        throw new NotSupportedException();
    }

    public Task ValidateAsync(GraphObject enity)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Never throws. A missing storage or any failure yields a default StorageSize instead of null,
    /// while a null size returned by the client is passed through.
    /// </summary>
    private async Task<StorageSize> GetStorageSizeAsync(string storageId)
    {
        try
        {
            var persisted = await GetStorageAsync(storageId, true);
            if (persisted == null)
            {
                return new StorageSize();
            }

            var client = await
                GetStorageClientAsync(storageId, persisted.Credential);
            var size = await client.GetSizeAsync(persisted.Storage.location);
            return size;
        }
        catch (Exception e)
        {
            logger.Error("Failed to get storage " + storageId + " size", e);
            return new StorageSize();
        }
    }

    /// <summary>
    /// Null sizes count as zero. For example, sizes 10, null and 5 give 15.
    /// </summary>
    private async Task<long> GetUsedSizeAsync(string storageId)
    {
        var backups = await requestService.SearchAllAsync<backupSet>(
            GraphPath.Build(GraphPath.Storages, storageId, "backupSets"));

        return backups.Sum(b => b.size == null ? 0 : (long)b.size);
    }

    /// <summary>
    /// Writes only capacity and free space as a partial update. Any failure is logged as a warning
    /// and not rethrown to the caller.
    /// </summary>
    private async Task UpdateStoredSizeAsync(string storageId)
    {
        try
        {
            var size = await GetStorageSizeAsync(storageId);
            if (size != null)
            {
                var update = new fileStorage
                {
                    capacity = size.Capacity,
                    freeSpace = size.FreeSpace
                };

                await requestService.UpdateAsync(GraphPath.Build(GraphPath.Storages, storageId), update,
                    true, ExecutionFlow.ReadThroughCache);
            }
        }
        catch (Exception e)
        {
            logger.Warn("Failed to update storage size. Id: " + storageId, e);
        }
    }

    /// <summary>
    /// Rejects empty names, names starting with ".\" and null passwords; an empty password passes.
    /// A missing type defaults to network storage. Persisted credentials with the same name and
    /// password are then searched, and one typed network storage is preferred. For example, if an
    /// activeDirectory and a networkStorage match both exist, the networkStorage one is returned.
    /// With no match the input is returned unchanged.
    /// </summary>
    private async Task<passwordCredential> ValidateCredentialAsync(passwordCredential credential)
    {
        logger.Info("Validating storage credentials " + credential?.name);
        if (string.IsNullOrEmpty(credential?.name) || credential.name.StartsWith(@".\"))
        {
            throw new BadRequestException(Errors.StorageMgmt_StorageAccountInvalid);
        }

        if (credential.password == null)
            throw new BadRequestException(Errors.StorageMgmt_StorageCredsInvalid);

        if (credential.Get<credentialType>(nameof(passwordCredential.type)) == default(credentialType))
        {
            credential.Set(nameof(passwordCredential.type), credentialType.networkStorage);
        }
        
        if (credential.GetObjectType() == null)
        {
            credential.SetObjectType("cyverex.graph.passwordCredential");
        }

        // The name is escaped so quotes in an account name cannot break the filter expression.
        var searchFilter = $"{nameof(credential.name)} eq '{UriHelper.EscapeValue(credential.name)}'";
        searchFilter += $" and ({nameof(credential.type)} eq '{credentialType.networkStorage}' or {nameof(credential.type)} eq 'undefined' or {nameof(credential.type)} eq 'activeDirectory')";
        var persisted = (await requestService.SearchAllAsync<passwordCredential>(
            GraphPath.Credentials, options: new[] { 
                new FilterOption(searchFilter) })).Where(b => b.password == credential.password)
            .OrderByDescending(b => b.type == credentialType.networkStorage)
            .FirstOrDefault();

        return persisted ?? credential;
    }

    /// <summary>
    /// Returns the normalized path, or throws when an existing storage already uses that location,
    /// compared ignoring case.
    /// </summary>
    public async Task<string> ValidateLocationAsync(string name, string path)
    {
        var normalizedPath = NormalizeLocation(path);

        var forests = (await requestService.SearchAllAsync<fileStorage>(GraphPath.Storages)).ToArray();

        var forest = forests.FirstOrDefault(b => b.location.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase));
        if (forest != null)
        {
            throw new BadRequestException(string.Format(Errors.StorageMgmt_NetworkStoragePathExists, name,
                normalizedPath, forest.name));
        }

        return normalizedPath;
    }
    
    /// <summary>
    /// Rejects empty paths, drive-only paths such as "C:", relative paths, non-UNC local paths such
    /// as "C:\dir", and loopback hosts. Other absolute URIs, such as https shares, are returned in
    /// their absolute form.
    /// </summary>
    private string NormalizeLocation(string path)
    {
        if(string.IsNullOrEmpty(path))
            throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
        
        if(path.EndsWith(":"))
            throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);

        if(!Uri.TryCreate(path, UriKind.Absolute, out var uri) || (uri.IsFile && !uri.IsUnc) || uri.IsLoopback)
            throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
        
        if(!uri.IsFile) {
            return uri.AbsoluteUri;
        }

        // Invalid characters are checked after environment variables are expanded and after the
        // root, but the returned path keeps the unexpanded variables.
        var preserved = Environment.ExpandEnvironmentVariables(path);
        var pathRoot = System.IO.Path.GetPathRoot(preserved)!;
        var index = preserved[pathRoot.Length..].IndexOfAny(System.IO.Path.GetInvalidPathChars());
        if(index != -1)
            throw new BadRequestException(Errors.Forest_LocalStoragePathInvalid);
        
        // Trailing separators and spaces are removed, and GetFullPath resolves dot segments. For
        // example, "\\srv\share\a\..\b\" becomes "\\srv\share\b".
        path = path.TrimEnd('/', '\\', ' ');
        try {
            if(System.IO.Path.IsPathFullyQualified(path))
                path = Path.GetFullPath(path);
        }
        catch (Exception) {
            throw new BadRequestException(Errors.StorageMgmt_StoragePathInvalid);
        }

        return path;
    }

    /// <summary>
    /// Returns null for non-UNC paths. For "\\FileSrv\backups" the first segment "FileSrv" matches
    /// the parsed host ignoring case, so its original casing is kept. For "//srv/share" the
    /// backslash split yields the whole string, which differs from the host, so the host "srv" is
    /// used.
    /// </summary>
    private string GetLocationHost(string path)
    {
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || !uri.IsUnc)
        {
            return null;
        }

        var serverName = path.Split(@"\", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (!string.IsNullOrEmpty(uri.Host))
        {
            if (string.IsNullOrEmpty(serverName) ||
                serverName?.Equals(uri.Host, StringComparison.OrdinalIgnoreCase) != true)
            {
                serverName = uri.Host;
            }
        }

        return serverName;
    }

    /// <summary>
    /// Attach mode accepts any existing metadata so the folder can be adopted. Otherwise metadata
    /// must carry storageId or a conflict is thrown. The folder is created only after the check,
    /// and the metadata read is returned so callers can reuse its id.
    /// </summary>
    private async Task<storageMetadata> ValidateMediaStorageAsync(IStorageClient client, string storagePath, bool attach = false, string storageId = null)
    {
        // A folder whose metadata names the storage being validated is its own, not busy.
        var meta = await ReadStorageMetadataAsync(client, storagePath);
        if (meta != null && !attach && !meta.id.IsIdEqual(storageId))
        {
            throw new ConflictException(string.Format(Errors.StorageMgmt_StorageFolderBusy, meta.name));
        }

        await client.CreateFolderAsync(storagePath, true);
        return meta;
    }

    /// <summary>
    /// An untagged folder receives new storage metadata with the id normalized by GetMediaId. A
    /// tagged folder must carry the same id. When id is empty, any existing metadata counts as a
    /// conflict.
    /// </summary>
    private async Task<storageMetadata> AllocateMediaStorageAsync(IStorageClient client, string folderPath, string name,
        string id)
    {
        await client.CreateFolderAsync(folderPath, true);
        var meta = await ReadStorageMetadataAsync(client, folderPath);
        if (meta == null)
        {
            return await CreateStorageMetadataAsync(client, folderPath, name, GetMediaId(id));
        }

        if (string.IsNullOrEmpty(id) || !meta.id.IsIdEqual(id))
        {
            throw new ConflictException(string.Format(Errors.StorageMgmt_StorageFolderBusy, meta.name));
        }

        return meta;
    }

    /// <summary>
    /// Storage ownership is checked first, so a catalog is never created in a folder owned by
    /// another storage. Catalog metadata is written only when missing, so an existing catalog keeps
    /// its original creation data.
    /// </summary>
    private async Task<string> AllocateMediaCatalogAsync(IStorageClient client, string storagePath, string storageName, string storageId,
        string catalogName, string catalogId)
    {
        await AllocateMediaStorageAsync(client, storagePath, storageName, storageId);

        catalogId = GetMediaId(catalogId);
        var catalogFolderPath = PathUtils.PathCombine(
            storagePath, string.Format(catalogId + " [" + catalogName + "]"));
        await client.CreateFolderAsync(catalogFolderPath, false);

        var catalogMeta = await ReadMediaMetadataAsync<catalogMetadata>(client, catalogFolderPath, "daltator.catalog.json");
        if (catalogMeta == null)
        {
            await CreateCatalogMetadataAsync(client, catalogFolderPath, catalogName, catalogId);
        }

        return catalogFolderPath;
    }

    /// <summary>
    /// Each removal is attempted separately and its failure only logged, so a missing image does
    /// not stop the metadata file removal. For example, "a.vhdx" also removes "a.frmeta".
    /// </summary>
    private async Task DeleteBackupAsync(IStorageClient client, backupSet backup)
    {
        var filePath = backup.location;
        try
        {
            await client.RemoveFileAsync(filePath);
        }
        catch (Exception e)
        {
            logger.Error("Failed to delete image " + filePath, e);
        }

        filePath = Path.ChangeExtension(filePath, metaExtension);
        try
        {
            await client.RemoveFileAsync(filePath);
        }
        catch (Exception e)
        {
            logger.Error("Failed to delete meta " + filePath, e);
        }
    }

    private async Task<storageMetadata> ReadStorageMetadataAsync(IStorageClient client, string folderPath)
    {
        return await ReadMediaMetadataAsync<storageMetadata>(client, folderPath, "daltator.storage.json");
    }

    /// <summary>
    /// A null text from the client means no file and yields null. Deserialization errors are not
    /// caught here.
    /// </summary>
    private async Task<T> ReadMediaMetadataAsync<T>(IStorageClient client, string folderPath, string fileName) where T : mediaMetadata, new()
    {
        var metaFilePath = PathUtils.PathCombine(folderPath, fileName);
        var text = await client.ReadTextFileAsync(metaFilePath);
        if (text != null)
        {
            return jsonSerializer.Deserialize<T>(text);
        }

        return default;
    }

    /// <summary>
    /// The id is written as given. CreateStorageAsync passes the persisted storage id, while
    /// AllocateMediaStorageAsync passes an id already normalized by GetMediaId.
    /// </summary>
    private async Task<storageMetadata> CreateStorageMetadataAsync(IStorageClient client, string folderPath, string name,
        string id)
    {
        var meta = new storageMetadata { id = id, name = name };
        await CreateMediaMetadataAsync(client, folderPath, "daltator.storage.json", meta);
        return meta;
    }

    private async Task<catalogMetadata> CreateCatalogMetadataAsync(IStorageClient client, string folderPath, string name,
        string id)
    {
        var meta = new catalogMetadata { id = GetMediaId(id), name = name };
        await CreateMediaMetadataAsync(client, folderPath, "daltator.catalog.json", meta);
        return meta;
    }

    /// <summary>
    /// Stamps the UTC creation time, installation id and database owner. The metadata's property
    /// bag is serialized instead of the object itself.
    /// </summary>
    private async Task CreateMediaMetadataAsync(IStorageClient client, string folderPath, string fileName,
        mediaMetadata meta)
    {
        meta.creationDateTime = DateTime.UtcNow;
        meta.systemId = databaseMetadata.GetInstallationId();
        meta.systemName = databaseMetadata.GetDatabaseOwner();

        var metaFilePath = PathUtils.PathCombine(folderPath, fileName);
        await client.WriteTextFileAsync(
            metaFilePath, jsonSerializer.Serialize(meta.Properties));
    }

    /// <summary>
    /// Reads the credential stored under the storage. Errors are suppressed, so a missing
    /// credential yields null.
    /// </summary>
    private Task<passwordCredential> GetCredentialAsync(string storageId)
    {
        return requestService.TryGetAsync<passwordCredential>(GraphPath.Build(
            GraphPath.Storages, storageId, "cyverex.graph.networkStorage",
            nameof(networkStorage.credential)), flow: ExecutionFlow.ReadThroughCache, suppressAnyError: true);
    }

    /// <summary>
    /// Silent mode returns null when the storage cannot be read; otherwise the request service's
    /// error propagates. The expanded credential is detached from the entity and returned
    /// separately, so the Storage object passed on no longer carries it.
    /// </summary>
    private async Task<PerisistedStorage> GetStorageAsync(string storageId, bool silent,
        ExecutionFlow flow = ExecutionFlow.ReadThroughCache)
    {
        var versionOption = new ExpandOption(nameof(networkStorage.credential));

        networkStorage storage = null;
        if (silent)
        {
            storage = await requestService.TryGetAsync<networkStorage>(
                GraphPath.Build(GraphPath.Storages, storageId, "cyverex.graph.networkStorage"),
                options: new[] {versionOption}, flow: flow, suppressAnyError: true);
        }
        else
        {
            storage = await requestService.GetAsync<networkStorage>(
                GraphPath.Build(GraphPath.Storages, storageId, "cyverex.graph.networkStorage"),
                options: new[] { versionOption }, flow: flow);
        }

        if (storage == null)
        {
            return null;
        }

        var credential = storage.Get<passwordCredential>(nameof(networkStorage.credential));
        storage.Remove(nameof(networkStorage.credential));

        var persisted = new PerisistedStorage { Credential = credential, Storage = storage };
        return persisted;
    }

    /// <summary>
    /// A GUID in any accepted format is rewritten in lowercase hyphenated form, so
    /// "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes "0f8fad5b-d9cb-469f-a165-70867728950e". Any
    /// other non-empty string is kept as is, and null or empty yields a new GUID.
    /// </summary>
    private string GetMediaId(string preferredId = null)
    {
        if (preferredId != null && Guid.TryParse(preferredId, out var id))
        {
            return id.ToString();
        }

        if (!string.IsNullOrEmpty(preferredId))
        {
            return preferredId;
        }

        return Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Scans the share, then compares the findings with the backup sets already stored for this
    /// storage by location, ignoring case. Findings are grouped by catalog, a managed host is
    /// created for each unknown group key, and new and existing backups are sent to the batch
    /// create call in chunks of 100. Each result records whether its location was already stored.
    /// </summary>
    private async Task<IEnumerable<BackupRegistrationResult>> RegisterBackupsAsync(string storageId, string hostIdFilter = null) 
    {
        var backups = new List<BackupRegistrationResult>();
        var persisted = await GetStorageAsync(storageId, false);

        var storagePath = persisted.Storage.Get<string>(nameof(networkStorage.path));
        if (string.IsNullOrEmpty(storagePath))
            throw new NotFoundException(Resources.Errors.StorageMgmt_StorageNotFound);
        
        var client = await GetStorageClientAsync(persisted.Storage, persisted.Credential);
        var allImported = new List<ImportedBackup>();
        
        // Every folder is tried as a catalog; one without catalog metadata yields no backups.
        // Backups directly under the "Backup" folder are scanned afterwards as one more catalog.
        var catalogPaths = await client.ListFoldersAsync(storagePath);
        foreach (var catalogPath in catalogPaths)
        {
            // The host filter is a case-sensitive substring test on the folder path, which
            // includes the catalog id.
            if (hostIdFilter != null && !catalogPath.Contains(hostIdFilter))
            {
                continue;
            }
            
            foreach (var backup in await EnumAndUpdateBackupsAsync(client, catalogPath))
            {
                allImported.Add(backup);
            }
        }
        
        foreach (var backup in await EnumAndUpdateBackupsAsync(client, 
                     PathUtils.PathCombine(storagePath, "Backup")))
        {
            if (hostIdFilter != null && backup.Backup.hostId != null && backup.Backup.hostId.Equals(hostIdFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            
            allImported.Add(backup);
        }

        var batch = new List<backupSet>();
        
        // Only the location is selected, since the stored sets serve here only for existence
        // checks and per-host name lookups.
        var searchOptions = new QueryOption[]
        {
            new SelectOption(nameof(backupSet.location)), 
            new FilterOption($"{nameof(backupSet.storageId)} eq '{UriHelper.EscapeValue(storageId)}'"), 
        };

        var backupsTask = requestService.SearchAllAsync<backupSet>(GraphPath.BackupSets,
                options: searchOptions.Cast<QueryOption>().ToArray());
        
        // The search task has already completed, so awaiting it again returns the same result
        // without another request.
        var existing = new HashSet<string>((await backupsTask).Select(b => b.location), 
            StringComparer.OrdinalIgnoreCase);
        
        var imports = allImported.ToArray();
        // Group key order: catalog id, then the backup's host name, then the catalog name. For
        // example, a catalog with no id whose backup names host "DC1" is grouped under "DC1". The
        // key also becomes the managed host id.
        var catalogs = imports.GroupBy(b => b.Catalog.id ?? b.Backup.hostName ?? b.Catalog.name).ToArray();
        
        // Register all catalogs here that will be part of results, even ones without new backups
        var hosts = new Dictionary<string, managedHost>();
        foreach (var catalog in catalogs)
        {
            var hostId = catalog.Key;
            var host = hosts.GetValueOrDefault(hostId);
            if (host == null)
            {
                host = await requestService.TryGetAsync<managedHost>(
                    GraphPath.Build(GraphPath.ManagedHosts, hostId));
                hosts.Add(hostId, host);
            }
            
            if (host == null) 
            {
                // A new host takes its name and OS version from the first backup in the group. It
                // is created with validation skipped and with no agent registration.
                var firstBackup = catalog.First();
                var backupMeta = firstBackup.Backup;
                host = new managedHost { id = hostId, registrationStatus = agentRegistrationStatus.none, 
                    name = backupMeta.hostName, osVersion = backupMeta.osVersion };

                // The host is created with validation skipped and a registration status of none.
                host = await requestService.CreateAsync<managedHost>(GraphPath.ManagedHosts, host, 
                    ExecutionFlow.Default, RequestExtension.CreateSkipValidationOptions());
                
                logger.Info($"Registered new host. Host: {host.id} Name: {host.name}");
                
                hosts[hostId] = host;
            }
        }
        
        // Register all images here that will be part of results with other properties updated
        foreach (var importedCatalog in catalogs)
        {
            var imported = importedCatalog.ToArray();
            var toImport = imported.Where(b => !existing.Contains(b.Backup.location)).ToArray();

            // Name uniqueness is enforced per host key, against names already stored for that
            // host.
            var existingNames = (await backupsTask)
                .Where(b => b.hostId.IsIdEqual(importedCatalog.Key)).Select(b => b.name).ToHashSet();
            
            // For example, with "img" and "img.00000001" taken and a catalog named "dc",
            // MakeName("img", 1) fails and MakeName("dc", 1) succeeds with "dc". If both
            // candidates fail, the index is incremented and both are tried again.
            bool MakeName(string name, int index, out string result)
            {
                result = name;
                if (name == null || existingNames.Contains(name))
                {
                    result = name + "." + index.ToString("D8");
                    return !existingNames.Contains(result);
                }

                return true;
            }

            foreach (var backup in toImport)
            {
                var backupMetaId = 1;
                string name;
                while (!MakeName(backup.Backup.name, backupMetaId, out name) && 
                       !MakeName(backup.Catalog.name, backupMetaId, out name))
                {
                    backupMetaId++;
                }

                // Each chosen name is added at once, so later backups in the same loop cannot
                // receive it.
                existingNames.Add(name);
                backup.Backup.name = name;

                // Make deterministic ID
                if (backup.Catalog.id != null)
                {
                    // The catalog id is adopted as the backup id only when no backup set with that
                    // id is found under this storage.
                    var result = await requestService.TryGetAsync<backupSet>(GraphPath.Build(GraphPath.Storages,
                        storageId, GraphPath.BackupSets, backup.Catalog.id));

                    if (result == null)
                    {
                        backup.Backup.id = backup.Catalog.id;
                        logger.Info($"Assigning persistent ID. Id: {backup.Catalog.id} Name: {backup.Backup.name}");
                    }
                }

                // The group key becomes the host id, and the storage type and id come from the
                // persisted storage, overriding values read from the metadata.
                backup.Backup.hostId = importedCatalog.Key;
                backup.Backup.storageType = persisted.Storage.type;
                backup.Backup.storageId = persisted.Storage.id;

                batch.Add(backup.Backup);

                // The batch list is shared across all groups and flushed at 100 entries. The final
                // partial batch is sent after the loop.
                if (batch.Count == 100)
                {
                    await requestService.BatchCreateAsync(GraphPath.BackupSets, batch);
                    backups.AddRange(batch.Select(b => new BackupRegistrationResult { Backup = b, AlreadyExists = existing.Contains(b.location) }));

                    batch.Clear();
                }
            }
            
            // Backups that already exist here
            var backupsToUpdate = imported
                .Select(b => b.Backup).Where(d => !toImport.Any(f => f.Backup.location.Equals(d.location, StringComparison.OrdinalIgnoreCase)));
            // Already stored backups keep the name, id and host fields read from their metadata.
            // They go through the same batch create call and are reported with AlreadyExists true.
            foreach (var backup in backupsToUpdate)
            {
                batch.Add(backup);

                if (batch.Count == 100)
                {
                    await requestService.BatchCreateAsync(GraphPath.BackupSets, batch);
                    backups.AddRange(batch.Select(b => new BackupRegistrationResult { Backup = b, AlreadyExists = existing.Contains(b.location) }));

                    batch.Clear();
                }
            }
        }

        if (batch.Count > 0)
        {
            await requestService.BatchCreateAsync(GraphPath.BackupSets, batch);
            backups.AddRange(batch.Select(b => new BackupRegistrationResult { Backup = b, AlreadyExists = existing.Contains(b.location) }));
            
            batch.Clear();
        }

        return backups;
    }

    /// <summary>
    /// Each .frmeta file is paired with the .vhdx of the same base name, and pairs without an image
    /// are skipped. Any failure ends the scan with a warning and returns the backups collected so
    /// far.
    /// </summary>
    private async Task<IEnumerable<ImportedBackup>> EnumAndUpdateBackupsAsync(IStorageClient client, string catalogPath)
    {
        var backups = new List<ImportedBackup>();
        try
        {
            logger.Info("Scanning backup catalog: " + catalogPath);
            
            var catalogMeta = await ReadMediaMetadataAsync<catalogMetadata>(client, catalogPath, "daltator.catalog.json");
            // A folder without "daltator.catalog.json" is not treated as a catalog and yields no
            // backups.
            if (catalogMeta == null)
            {
                logger.Warn("No catalog meta. Path: " + catalogPath);
                return backups;
            }

            var metaFiles = await client.ListFilesAsync(catalogPath, metaExtension);
            foreach (var metaFile in metaFiles)
            {
                var json = await client.ReadTextFileAsync(metaFile);
                if (json != null)
                {
                    var backupMeta = jsonSerializer.Deserialize<backupSetMetadata>(json);

                    // For example, "\\srv\share\cat\a.frmeta" maps to "\\srv\share\cat\a.vhdx";
                    // the dot is added by ChangeExtension.
                    var imagePath = Path.ChangeExtension(metaFile, "vhdx");
                    if (!await client.FileExistsAsync(imagePath))
                    {
                        logger.Warn("Missing vhdx on registering a backup. Original location: " + backupMeta?.location + " New Location: " + imagePath);
                        continue;
                    }
                    
                    // A recorded location different from the actual image path, for example after
                    // the share folder moved, is corrected in the metadata file so later scans
                    // match the stored location.
                    if (string.Compare(backupMeta.location, imagePath, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        logger.Warn("Updating vhdx location on registering a backup. Original location: " + backupMeta?.location + " New Location: " + imagePath);
                        backupMeta.location = imagePath;
                        await client.WriteTextFileAsync(metaFile, 
                            jsonSerializer.Serialize(backupMeta));
                    }

                    // The serialize and deserialize round trip copies the metadata's matching
                    // properties into a new backup set. The metadata id is kept as backupId.
                    var backup = jsonSerializer.Deserialize<backupSet>(jsonSerializer.Serialize(backupMeta));
                    backup.backupId = backupMeta.id;
                    backups.Add(new ImportedBackup
                    {
                        Backup = backup,
                        Catalog = catalogMeta,
                    });
                }
            }
            
            logger.Info($"Found {backups.Count}. Path: {catalogPath}");
        }
        catch (Exception e)
        {
            logger.Warn("Failed to enum backups. Path: " + catalogPath, e);
        }

        return backups;
    }

    /// <summary>
    /// A case-insensitive substring test for the Azure Files host suffix, so
    /// "\\acct.FILE.core.windows.net\share" matches.
    /// </summary>
    private static bool IsAzureLocation(string location) 
    {
        return location.Contains(".file.core.windows.net", StringComparison.OrdinalIgnoreCase);
    }
    
    private static string GetLocationAccount(string account, string location)
    {
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(location)) return account;
        if (account.Contains(@"\") || !IsAzureLocation(location)) return account;
        return "azure\\" + account;
    }
}
