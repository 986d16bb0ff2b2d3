/*
 * Extends the share contract with operations addressed by a file URI plus an access key instead of
 * separate account, password and location strings. Only the stream copy and the second download
 * overload accept a cancellation token.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management.Contracts
{
    public interface IAzureShareClient : IShareClient
    {
        Task CopyStreamAsync(Stream sourceStream, Uri targetUri, string accessKey, CancellationToken token);
        Task<string> ReadTextFileAsync(Uri fileUri, string accessKey);
        Task<bool> FileExistsAsync(Uri fileUri, string accessKey);
        Task WriteTextFileAsync(Uri fileUri, string accessKey, string content);
        Task RemoveFileAsync(Uri fileUri, string accessKey);
        Task DownloadFileAsync(Uri fileUri, string accessKey, Stream destinationStream);
        /// <summary>
        /// Unlike the other members here, this overload uses the string credential style while
        /// writing into a stream the caller supplies.
        /// </summary>
        Task DownloadFileAsync(string location, string account, string password, Stream destinationStream, CancellationToken cancellationToken);
    }
}
