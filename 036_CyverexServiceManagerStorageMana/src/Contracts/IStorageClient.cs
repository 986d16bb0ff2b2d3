/*
 * Abstracts path-based file operations on a storage: copying and downloading streams with
 * cancellation, reading and writing text, checking existence and size, creating and listing
 * folders, listing files by extension and removing files.
 */
namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IStorageClient
    {
        Task CopyStreamAsync(Stream sourceStream, string path, CancellationToken token);

        Task<Stream> OpenSourceStreamAsync(string path);

        /// <summary>
        /// Returns a StorageSize of capacity and space figures, unlike GetFileSizeAsync, which
        /// returns a single long.
        /// </summary>
        Task<StorageSize> GetSizeAsync(string path);

        Task<string> ReadTextFileAsync(string path);

        Task<bool> FileExistsAsync(string path);

        Task WriteTextFileAsync(string path, string content);

        Task CreateFolderAsync(string path, bool checkWriteAccess);

        Task<IEnumerable<string>> ListFoldersAsync(string path);

        Task<IEnumerable<string>> ListFilesAsync(string path, string extension);

        Task RemoveFileAsync(string path);

        Task DownloadFileAsync(string path, Stream destinationStream, CancellationToken token = default);

        Task<long> GetFileSizeAsync(string path);
    }
}
