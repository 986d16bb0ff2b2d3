/*
 * Declares asynchronous file and folder operations on a share where each call carries its own
 * account and password alongside a location or path. Reads return a stream, text, sizes, an
 * existence flag or name lists, while writes copy a stream, write text, create a folder or remove
 * a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    public interface IShareClient
    {
        bool IsRestClient { get; }

        /// <summary>
        /// Unlike the Azure copy, this overload puts the credentials before the location, and it is
        /// the only member of this contract that takes a cancellation token.
        /// </summary>
        Task CopyStreamAsync(
            Stream sourceStream,
            string account,
            string password,
            string location,
            CancellationToken token);

        Task<Stream> OpenSourceStreamAsync(
            string account,
            string password,
            string location);

        Task<StorageSize> GetSizeAsync(
            string account,
            string password,
            string location);

        Task<long> GetFileSizeAsync(
            string account,
            string password,
            string location);

        Task<string> ReadTextFileAsync(
            string account,
            string password,
            string location);

        Task<bool> FileExistsAsync(
            string account,
            string password,
            string location);

        Task WriteTextFileAsync(
            string account,
            string password,
            string location,
            string content);

        Task CreateFolderAsync(
            string account,
            string password,
            string location,
            bool checkWriteAccess);

        Task<IEnumerable<string>> ListFoldersAsync(
            string account, string password,
            string location);

        Task<IEnumerable<string>> ListFilesAsync(string account,
            string password,
            string folderPath,
            string extension);

        /// <summary>
        /// The target here is named path rather than location.
        /// </summary>
        Task RemoveFileAsync(
            string account,
            string password,
            string path);
    }
}
