/*
 * Declares share file operations that address a file by URI and access key rather than by account,
 * password and location, adding these overloads to the base share contract.
 */
using System.IO;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Contracts {
    public interface IAzureShareClient : IShareClient {
        Task CopyStreamAsync(Stream sourceStream, System.Uri targetUri, string accessKey, System.Threading.CancellationToken token);
        Task<string> ReadTextFileAsync(System.Uri fileUri, string accessKey);
        Task<bool> FileExistsAsync(System.Uri fileUri, string accessKey);
        Task WriteTextFileAsync(System.Uri fileUri, string accessKey, string content);
        Task RemoveFileAsync(System.Uri fileUri, string accessKey);
        /// <summary>
        /// The file content is written into the caller's stream; the task returns no data.
        /// </summary>
        Task DownloadFileAsync(System.Uri fileUri, string accessKey, Stream destinationStream);
    }
}
