/*
 * Defines asynchronous operations on a storage share that address it by account, password and
 * location strings. They cover copying a stream in, opening or sizing a source, reading, writing
 * and checking text files, creating and listing folders, listing files and removing a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Contracts {
    public interface IShareClient {
        /// <summary>
        /// This read-only flag is the contract's only synchronous member.
        /// </summary>
        bool IsRestClient { get; }
        Task CopyStreamAsync(Stream sourceStream, string account, string password, string location, CancellationToken token);
        Task<Stream> OpenSourceStreamAsync(string account, string password, string location);
        Task<StorageSize> GetSizeAsync(string account, string password, string location);
        Task<string> ReadTextFileAsync(string account, string password, string location);
        Task<bool> FileExistsAsync(string account, string password, string location);
        Task WriteTextFileAsync(string account, string password, string location, string content);
        Task CreateFolderAsync(string account, string password, string location, bool checkWriteAccess);
        Task<IEnumerable<string>> ListFoldersAsync(string account, string password, string location);
        /// <summary>
        /// Unlike its siblings, this takes a folder path plus an extension filter instead of a
        /// single location.
        /// </summary>
        Task<IEnumerable<string>> ListFilesAsync(string account, string password, string folderPath, string extension);
        Task RemoveFileAsync(string account, string password, string path);
    }
}
