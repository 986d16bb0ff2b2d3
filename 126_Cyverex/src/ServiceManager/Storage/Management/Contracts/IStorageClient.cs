/*
 * Asynchronous contract for a storage backend addressed by string paths, covering streaming data
 * in and out, size queries, small text files, folders, listings and removal.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    public interface IStorageClient
    {
        Task CopyStreamAsync(Stream sourceStream, string path, CancellationToken token);

        Task<Stream> OpenSourceStreamAsync(string path);

        /// <summary>
        /// Returns a StorageSize with nullable capacity and space figures, while GetFileSizeAsync
        /// below returns a single long for one path.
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
