using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management;

/// <summary>
/// File operations on a network share or local folder, with paths given as UNC or local paths.
/// NetworkStorageService creates it by the Smb client type with the share's account and password;
/// the operations go through the file system under the service's own account, so the share must
/// be reachable by it.
/// </summary>
public class SmbShareClient : IStorageClient
{
    private readonly ILog logger;

    /// <summary>
    /// account and password are the share's credential as the factory passes them; they are not
    /// used to connect, the service's account reaches the share.
    /// </summary>
    public SmbShareClient(ILog logger, string account = null, string password = null)
    {
        this.logger = logger;
    }

    public async Task CopyStreamAsync(Stream sourceStream, string path, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var target = File.Create(path);
        await sourceStream.CopyToAsync(target, token);
    }

    public Task<Stream> OpenSourceStreamAsync(string path)
        => Task.FromResult<Stream>(File.OpenRead(path));

    /// <summary>
    /// The figures are those of the drive that holds the path.
    /// </summary>
    public Task<StorageSize> GetSizeAsync(string path)
    {
        var drive = new DriveInfo(Path.GetFullPath(path));
        return Task.FromResult(new StorageSize
        {
            Capacity = drive.TotalSize,
            FreeSpace = drive.AvailableFreeSpace,
            UsedSpace = drive.TotalSize - drive.TotalFreeSpace
        });
    }

    /// <summary>
    /// A missing file reads as null.
    /// </summary>
    public async Task<string> ReadTextFileAsync(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        return await File.ReadAllTextAsync(path);
    }

    public Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(path));

    public Task WriteTextFileAsync(string path, string content) => File.WriteAllTextAsync(path, content);

    /// <summary>
    /// With checkWriteAccess, a probe file is written into the folder and removed again, so a
    /// read-only folder fails here rather than at the first backup.
    /// </summary>
    public async Task CreateFolderAsync(string path, bool checkWriteAccess)
    {
        Directory.CreateDirectory(path);

        if (checkWriteAccess)
        {
            var probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
            await File.WriteAllTextAsync(probe, string.Empty);
            File.Delete(probe);
        }
    }

    public Task<IEnumerable<string>> ListFoldersAsync(string path)
        => Task.FromResult<IEnumerable<string>>(Directory.Exists(path)
            ? Directory.GetDirectories(path).Select(Path.GetFileName).ToArray()
            : Array.Empty<string>());

    /// <summary>
    /// extension is matched with or without its leading dot; null or empty lists every file.
    /// </summary>
    public Task<IEnumerable<string>> ListFilesAsync(string path, string extension)
    {
        if (!Directory.Exists(path))
        {
            return Task.FromResult<IEnumerable<string>>(Array.Empty<string>());
        }

        var pattern = string.IsNullOrEmpty(extension) ? "*" : "*." + extension.TrimStart('.');
        return Task.FromResult<IEnumerable<string>>(Directory.GetFiles(path, pattern).Select(Path.GetFileName).ToArray());
    }

    public Task RemoveFileAsync(string path)
    {
        if (File.Exists(path))
        {
            logger.Info($"Removing file {path}");
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    public async Task DownloadFileAsync(string path, Stream destinationStream, CancellationToken token = default)
    {
        await using var source = File.OpenRead(path);
        await source.CopyToAsync(destinationStream, token);
    }

    public Task<long> GetFileSizeAsync(string path) => Task.FromResult(new FileInfo(path).Length);
}
