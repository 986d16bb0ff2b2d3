/*
 * Maps file media objects to paths on disk and opens, allocates or deletes the files there. Each
 * public operation first resolves the path through GetMediaPathAsync. An absolute media path is
 * used as is; otherwise it is joined to a folder from the IFileStreamLocation for the entity type,
 * or to a default storage folder taken from storage settings. The default folder is cached in
 * defaultStoragePath until ReloadAsync clears it. MediaInfo values carry the file name, a content
 * type from the extension and the size on disk.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.AspNetCore.StaticFiles;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Storage;

public class FileStreamService : IFileStreamService
{
    private readonly log4net.ILog logger;
    private string? defaultStoragePath;

    private readonly IRequestService requestService;
    private readonly IFileSystemService fileSystemService;
    private readonly IDatabaseConnectionService connectionService;
    /// <summary>
    /// Keyed by each location's entity type; ToDictionary throws if two locations report the same
    /// type.
    /// </summary>
    private readonly Dictionary<string, IFileStreamLocation> locations;
    private readonly FileExtensionContentTypeProvider contentTypeProvider = new();

    public FileStreamService(log4net.ILog logger
                           , IFileSystemService fileSystemService
                           , IRequestService requestService
                           , IFactory<IFileStreamLocation> locations
                           , IDatabaseConnectionService connectionService)
    {
        this.logger = logger;
        this.locations = locations.GetInstances().ToDictionary(l => l.GetEntityType(),
                                                               l => l);
        this.requestService = requestService;
        this.fileSystemService = fileSystemService;
        this.connectionService = connectionService;

        // Removing the entry first makes .csv map to text/csv whatever entry the provider held
        // before.
        contentTypeProvider.Mappings.Remove(".csv");
        contentTypeProvider.Mappings.TryAdd(".csv", "text/csv");
    }

    public async Task<MediaStream> OpenStreamAsync(fileMediaObject mediaObject,
                                                   string objectType,
                                                   bool readOnly,
                                                   Action<MediaInfo>? onClose)
    {
        var fullPath = await GetMediaPathAsync(mediaObject, objectType);
        // This FileStream takes a logger and a close callback; the callback builds a fresh
        // MediaInfo at close time, so its size reflects writes made through the stream, while
        // FileShare.Read still lets others read the file.
        var fileStream = new FileStream(fullPath, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read, logger, onClose is null ? null : () =>
        {
            onClose(AllocateMediaInfo(fullPath, objectType));
        });
        
        return new MediaStream()
        {
            Content = fileStream,
            Info = AllocateMediaInfo(fullPath, objectType)
        };
    }
    public async Task<MediaInfo> AllocateStreamAsync(fileMediaObject mediaObject, string objectType, long size)
    {
        var location = await GetMediaPathAsync(mediaObject, objectType);
        // The returned path can differ from the resolved one when an existing file there does not
        // match the requested size.
        var fullPath = await CreateFileAsync(location, size);
        return AllocateMediaInfo(fullPath, objectType);
    }
    public async Task DeleteStreamAsync(fileMediaObject mediaObject, string objectType)
    {
        var location = await GetMediaPathAsync(mediaObject, objectType);
        // File.Delete does not throw when the file is already gone.
        File.Delete(location);
    }

    public Task ValidateAsync(string storagePath)
    {
        fileSystemService.CreateFolder(storagePath, false);
        fileSystemService.CheckWriteAccess(storagePath);
        return Task.CompletedTask;
    }
    public Task ReloadAsync()
    {
        // The next GetTypePathAsync call reads the storage settings again.
        defaultStoragePath = null;
        return Task.CompletedTask;
    }
    private MediaInfo AllocateMediaInfo(string path, string objectType, Stream? stream = null)
    {
        var name = Path.GetFileName(path);
        if (!contentTypeProvider.TryGetContentType(name, out var contentType))
            contentType = "application/octet-stream";

        // Size comes from the given stream if there is one, else from the file, falling back to 0
        // when no size can be read.
        var size = stream != null ? stream.Length : fileSystemService.TryGetFileSize(path) ?? 0;
        return new()
        {
            ContentType = contentType,
            Name = name,
            Size = size,
            Location = path,
            ObjectType = objectType
        };
    }
    private async Task<string> GetMediaPathAsync(fileMediaObject mediaObject, string objectType)
    {
        if (Path.IsPathFullyQualified(mediaObject.path))
            return mediaObject.path;

        return Path.Combine(await GetTypePathAsync(mediaObject, objectType), mediaObject.path);
    }
    private async Task<string> GetTypePathAsync(fileMediaObject mediaObject, string objectType)
    {
        string? typeLocation = null;
        if (locations.TryGetValue(objectType, out var fileStreamLocation))
            typeLocation = await fileStreamLocation.GetPathAsync(mediaObject);

        string? streamLocation = null;
        // An absolute path from the entity's location is used unchanged, and no folder is created
        // for it.
        if (!string.IsNullOrEmpty(typeLocation) && Path.IsPathFullyQualified(typeLocation))
        {
            streamLocation = typeLocation;
        }
        else
        {
            streamLocation = defaultStoragePath;
            if (string.IsNullOrEmpty(streamLocation))
            {
                var settings = (await requestService.GetAsync(GraphPath.StorageSettings)).ToDerivedType<storageSettings>();
                // Without a fileStoragePath, LocalDB keeps files in a Files folder beside the
                // database file; otherwise Files is resolved by the file system service.
                if (string.IsNullOrEmpty(settings.fileStoragePath))
                { 
                    streamLocation = connectionService.IsLocalDB(null)
                                        ? Path.Combine(Path.GetDirectoryName(settings.databasePath), "Files")
                                        : fileSystemService.GetFullPath("Files");
                }
                else
                {
                    streamLocation = settings.fileStoragePath;
                }
            
                defaultStoragePath = streamLocation;
                fileSystemService.CreateFolder(defaultStoragePath, true);
            }

            // A relative type location becomes a subfolder of the default, e.g. Attachments under
            // D:\Store gives D:\Store\Attachments, created if needed.
            if (!string.IsNullOrEmpty(typeLocation))
            {
                streamLocation = Path.Combine(streamLocation, typeLocation);
                fileSystemService.CreateFolder(streamLocation, true);
            }
        }
        return streamLocation;
    }
    private async Task<string> CreateFileAsync(string path, long size)
    {
        var fileSize = fileSystemService.TryGetFileSize(path);
        // An existing file of exactly the requested size is reused, e.g. size 1024 with a
        // 1024-byte file; otherwise an empty file is created at a unique path, and size serves
        // only this comparison.
        if (fileSize is not null && fileSize.Equals(size))
            return path;

        var availPath = fileSystemService.CreateUniqueFilePath(path);
        await File.Create(availPath).DisposeAsync();

        return availPath;
    }
}
