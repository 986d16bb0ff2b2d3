/*
 * Reads, writes, lists and deletes files on Azure file shares through the
 * Azure.Storage.Files.Shares SDK, reaching them either by account name and key or by a file URI
 * with a SAS token. Account-based calls split a location into a share name, taken from the path
 * root, and a share-relative path via GetResourcePath, and build a connection string from the
 * account and key. Uploads first create the target file at the full source length, then the
 * private CopyStreamAsync writes it in 4 MiB ranges read through a StreamRangeReader. Text reads
 * and writes are UTF-8 wrappers around download and that same upload path. Listing runs
 * synchronously and is wrapped in completed tasks.
 */
#pragma warning disable CA1031 // Do not catch general exception types
#pragma warning disable CA1507
#pragma warning disable CA1508

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage.Management
{
    public class AzureShareClient : IAzureShareClient
    {
        /// <summary>
        /// Only the logger is kept, so every call builds its own SDK client from the credentials it
        /// is given.
        /// </summary>
        private readonly ILog logger;

        public AzureShareClient(ILog logger)
        {
            this.logger = logger;
        }

        public bool IsRestClient => true;

        /// <summary>
        /// Creates the file named by the last component of location inside the directory named by
        /// the rest, sized to the whole source length, then uploads the content. Only setup
        /// failures are logged here before rethrowing; upload failures propagate from the range
        /// copy without a log entry at this level.
        /// </summary>
        public async Task CopyStreamAsync(
            Stream sourceStream,
            string account,
            string password,
            string location,
            CancellationToken token)
        {
            ShareFileClient fileClient = null;

            try
            {
                // On Windows a location such as \\host\share\dir\file.txt gives folderPath
                // \\host\share\dir and fileName file.txt, and GetResourcePath then yields share
                // name share and relative path dir.
                var folderPath = Path.GetDirectoryName(location);
                var fileName = Path.GetFileName(location);

                var resource = GetResourcePath(folderPath);

                logger.Info($"Copying stream to Azure share {resource.ShareName} Account: {account} Size: {sourceStream.Length} Folder: {resource.RelativePath}");

                var dirClient = new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);

                // CreateFileAsync returns a Response wrapping the new file client, and the cast
                // unwraps it through the Response conversion. The cancellation token is not passed
                // to this call.
                fileClient = (ShareFileClient)await dirClient.CreateFileAsync(
                    fileName,
                    sourceStream.Length);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init Azure share client. Location: " + location, ex);
                throw;
            }

            await CopyStreamAsync(
                sourceStream,
                fileClient,
                token);
        }

        /// <summary>
        /// SAS overload: targetUri addresses the file itself and accessKey is used as a SAS
        /// credential. The file is created at the source length before any range is written into
        /// it.
        /// </summary>
        public async Task CopyStreamAsync(
            Stream sourceStream,
            Uri targetUri,
            string accessKey,
            CancellationToken token)
        {
            var client = new ShareFileClient(targetUri, new AzureSasCredential(accessKey));

            await client.CreateAsync(sourceStream.Length, cancellationToken: token);

            await CopyStreamAsync(
                sourceStream,
                client,
                token);
        }

        /// <summary>
        /// Copy file content to the Azure file storage
        /// </summary>
        /// <returns>Task</returns>
        private async Task CopyStreamAsync(
            Stream sourceStream,
            ShareFileClient fileClient,
            CancellationToken token)
        {
            // Reading Length requires a source stream that can report its size.
            var length = sourceStream.Length;

            //definition of stream chunks to copy
            //should not exceed 4MB as max Azure range is 4Mb
            const int rangeSize = 4 * 1024 * 1024;

            // Ranges are consecutive 4 MiB slices, and the last one holds the remainder: a 10 MiB
            // stream gives (0, 4 MiB), (4 MiB, 4 MiB) and (8 MiB, 2 MiB). A zero-length stream
            // gives no ranges, so nothing is uploaded into the already created file.
            var ranges = new List<HttpRange>();
            for (long offset = 0; offset < length; offset += rangeSize)
            {
                ranges.Add(new HttpRange(offset, Math.Min(rangeSize, length - offset)));
            }

            //track the count of copied chunks
            var copiedRanges = new ConcurrentBag<HttpRange>();

            //create an instance of the random access reader
            var reader = new StreamRangeReader(
                logger,
                sourceStream,
                new RangeReaderParameters { StreamPartSize = 20 * 1024 * 1024 });

            // The reader buffers 20 MiB parts, so each part serves five consecutive 4 MiB ranges,
            // and its pool size stays at the default of 3. The callback shares state only through
            // the concurrent bag and the reader, whose lock serializes stream access. Reads use
            // CancellationToken.None, so token reaches only the upload.
            await ranges.PartitionAsync(10, async range =>
            {
                //async read of the stream range from the storage file
                var bytes = await reader.GetRangeAsync(range.Offset, range.Length!.Value, CancellationToken.None);
                using var dataStream = new MemoryStream(bytes);
                
                //write the stream range to the Azure share file client
                await fileClient.UploadRangeAsync(
                    range,
                    dataStream,
                    null,
                    null,
                    null,
                    token);

                // The bag exists only so its count can report progress, as in "Copied 3 of 10
                // ranges".
                copiedRanges.Add(range);

                logger.Info(
                    $"Copied {copiedRanges.Count} of {ranges.Count} ranges");
            });
        }

        /// <summary>
        /// Reports quota and usage for the share named by the location's root; the rest of the path
        /// plays no part. FreeSpace is set only when both capacity and usage are known.
        /// </summary>
        public async Task<StorageSize> GetSizeAsync(string account, string password, string location)
        {
            var result = new StorageSize();

            var client = new ShareClient(CreateConnectionString(account, password), GetShareName(location));
            var stats = await client.GetStatisticsAsync();
            var props = await client.GetPropertiesAsync();

            // The quota is in GiB and is scaled to bytes, so a quota of 100 gives 107,374,182,400.
            result.Capacity = (long)props.Value?.QuotaInGB! * 1024 * 1024 * 1024;
            result.UsedSpace = stats.Value?.ShareUsageInBytes;
            if (result.Capacity != null && result.UsedSpace != null)
            {
                result.FreeSpace = (long)result.Capacity - (long)result.UsedSpace;
            }

            return result;
        }

        /// <summary>
        /// A share is written to, never read from as a copy source.
        /// </summary>
        public Task<Stream> OpenSourceStreamAsync(string account, string password, string location)
        {
            // The method is not async, so the exception is thrown at the call itself rather than
            // stored in a returned task.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the file's content length in bytes from its properties; a missing file surfaces
        /// as the SDK's exception, not as zero.
        /// </summary>
        public async Task<long> GetFileSizeAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);

            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
            var props = await client.GetPropertiesAsync();

            return props.Value.ContentLength;
        }

        public async Task<bool> FileExistsAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);

            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
            // A null response is treated as the file not existing.
            var result = (await client.ExistsAsync())?.Value ?? false;
            
            return result;
        }

        public async Task<bool> FileExistsAsync(Uri fileUri, string accessKey)
        {
            var client = new ShareFileClient(fileUri, new AzureSasCredential(accessKey));
            var result = (await client.ExistsAsync())?.Value ?? false;

            return result;
        }

        /// <summary>
        /// Any failure, such as a missing file or bad credentials, is logged as a warning and
        /// becomes null. A null result therefore means either a failed read or a download without
        /// content.
        /// </summary>
        public async Task<string> ReadTextFileAsync(Uri fileUri, string accessKey)
        {
            try
            {
                var client = new ShareFileClient(fileUri, new AzureSasCredential(accessKey));
                var result = await ReadTextFileAsync(client);

                return result;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to read file {fileUri}", ex);
            }

            return null;
        }

        /// <summary>
        /// The file is created at the UTF-8 byte count, not the character count ("é" takes 2
        /// bytes), and is then filled through the range copy. This path offers no cancellation.
        /// </summary>
        public async Task WriteTextFileAsync(Uri fileUri, string accessKey, string content)
        {
            var client = new ShareFileClient(fileUri, new AzureSasCredential(accessKey));

            using var contentStream = new MemoryStream(Encoding.UTF8.GetBytes(content));

            await client.CreateAsync(contentStream.Length);

            await CopyStreamAsync(
                contentStream,
                client,
                CancellationToken.None);
        }

        /// <summary>
        /// An absent file is not an error here.
        /// </summary>
        public async Task RemoveFileAsync(Uri fileUri, string accessKey)
        {
            var client = new ShareFileClient(fileUri, new AzureSasCredential(accessKey));
            await client.DeleteIfExistsAsync();
        }

        /// <summary>
        /// Same null-on-failure contract as the URI overload. Path resolution also happens inside
        /// the try, so its failures are logged and give null as well.
        /// </summary>
        public async Task<string> ReadTextFileAsync(string account, string password, string location)
        {
            try
            {
                var resource = GetResourcePath(location);

                var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
                var result = await ReadTextFileAsync(client);

                return result;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to read file {location}", ex);
            }

            return null;
        }
        
        /// <summary>
        /// Writes the whole file into destinationStream without cancellation; the caller keeps
        /// ownership of the stream.
        /// </summary>
        public async Task DownloadFileAsync(Uri fileUri, string accessKey, Stream destinationStream)
        {
            var client = new ShareFileClient(fileUri, new AzureSasCredential(accessKey));

            await ReadFileAsync(client, destinationStream);
        }

        /// <summary>
        /// Parameter order differs from the other account-based methods: location comes before
        /// account and password.
        /// </summary>
        public async Task DownloadFileAsync(string location, string account, string password, Stream destinationStream, CancellationToken cancellationToken)
        {
            var resource = GetResourcePath(location);

            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
            var result = await client.DownloadAsync(cancellationToken: cancellationToken);

            // Nothing is written when the response carries no content stream.
            if (result?.Value?.Content is not null)
            {
                await result.Value.Content.CopyToAsync(destinationStream, cancellationToken);
            }
        }

        /// <summary>
        /// The whole file is held in memory before being decoded as UTF-8.
        /// </summary>
        private async Task<string> ReadTextFileAsync(ShareFileClient client)
        {
            var result = await client.DownloadAsync();

            if (result?.Value?.Content is not null)
            {
                using var memoryStream = new MemoryStream();

                await result.Value.Content.CopyToAsync(memoryStream);

                var content = Encoding.UTF8.GetString(memoryStream.ToArray());

                return content;
            }

            return null;
        }

        private async Task ReadFileAsync(ShareFileClient client, Stream destinationStream)
        {
            var result = await client.DownloadAsync();

            if (result?.Value?.Content is not null)
            {
                await result.Value.Content.CopyToAsync(destinationStream);
            }
        }

        /// <summary>
        /// As with the URI overload, an absent file is not an error.
        /// </summary>
        public async Task RemoveFileAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);

            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
            await client.DeleteIfExistsAsync();
        }

        /// <summary>
        /// Reuses the account-based upload, which creates the file at the encoded byte length
        /// inside the directory taken from location.
        /// </summary>
        public async Task WriteTextFileAsync(
            string account, string password, string location, string content)
        {
            using var contentStream = new MemoryStream(Encoding.UTF8.GetBytes(content));

            await CopyStreamAsync(contentStream, account, password, location, CancellationToken.None);
        }

        /// <summary>
        /// Create is called only when the directory at the full relative path does not already
        /// exist. Any failure, including in the existence check, is logged and rethrown.
        /// </summary>
        public async Task CreateFolderAsync(string account, string password, string location, bool checkWriteAccess)
        {
            var resource = GetResourcePath(location);

            try
            {
                var dirClient = new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);

                if ((await dirClient.ExistsAsync())?.Value != true)
                {
                    await dirClient.CreateAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to create catalog " + location, ex);
                throw;
            }
        }

        public Task<IEnumerable<string>> ListFoldersAsync(string account, string password, string folderPath)
        {
            // Folder listing is not silent, so a failure reaches the caller as the translated
            // exception.
            return Task.FromResult(ListShareItems(account, password, folderPath, folders: true, silent: false));
        }

        /// <summary>
        /// File listing is silent, so a failure yields an empty list rather than an exception. The
        /// extension filter is a case-insensitive suffix match: ".LOG" keeps a.log, and "log"
        /// without a dot would also keep catalog.
        /// </summary>
        public Task<IEnumerable<string>> ListFilesAsync(string account, string password, string folderPath, string extension)
        {
            var files = ListShareItems(account, password, folderPath, folders: false, silent: true);

            if (files != null && !string.IsNullOrEmpty(extension))
            {
                files = files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            return Task.FromResult(files);
        }

        /// <summary>
        /// Lists only the direct children of folderPath, enumerating every page synchronously, and
        /// keeps either directories or files. Each name is joined to folderPath as given, so
        /// \\host\share\dir and a.txt give \\host\share\dir\a.txt.
        /// </summary>
        private IEnumerable<string> ListShareItems(string account, string password, string folderPath, bool folders, bool silent)
        {
            var resource = GetResourcePath(folderPath);

            try
            {
                var client = new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
                // No extra traits are requested, because only the name and the directory flag are
                // used.
                var options = new ShareDirectoryGetFilesAndDirectoriesOptions
                {
                    Traits = ShareFileTraits.None
                };

                var items = client.GetFilesAndDirectories(options)
                    .AsPages()
                    .SelectMany(p => p.Values)
                    .Where(p => p.IsDirectory == folders)
                    .Select(p => Path.Combine(folderPath, p.Name))
                    .ToArray();

                return items;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to enum share items under {folderPath}", ex);

                // In silent mode the exception is dropped after logging, and the empty array below
                // is returned.
                if (!silent)
                {
                    throw TranslateAzureError(ex);
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// When the message contains "\nRequestId:", the text before it becomes the message of a
        /// ServerErrorException that keeps the original as its inner exception. For example, "The
        /// specified share does not exist.\nRequestId:..." becomes "The specified share does not
        /// exist.". A null or empty message, or one without that marker, returns the original
        /// exception unchanged.
        /// </summary>
        private static Exception TranslateAzureError(Exception ex)
        {
            var message = ex?.Message;
            if (string.IsNullOrEmpty(message))
            {
                return ex;
            }

            var requestIdIndex = message.IndexOf("\nRequestId:");
            if (requestIdIndex != -1)
            {
                return new ServerErrorException(message[..requestIdIndex], ex);

            }
            return ex;
        }

        /// <summary>
        /// Only the text after the last backslash of account is used, so "domain\name" becomes
        /// "name", and a null account leaves the name empty. Protocol and endpoint are fixed to
        /// HTTPS on core.windows.net.
        /// </summary>
        private static string CreateConnectionString(string account, string password)
        {
            return
                "DefaultEndpointsProtocol=https;AccountName=" +
                account?.Split("\\")?.LastOrDefault() +
                ";AccountKey=" +
                password +
                ";EndpointSuffix=core.windows.net";
        }

        /// <summary>
        /// The share is the last segment of the location's root, parsed as a URI. On Windows,
        /// \\host\share\dir\f.txt has root \\host\share, which parses as a file URI whose last
        /// segment is share. A root that does not parse as an absolute URI, as with a relative
        /// path, gives null.
        /// </summary>
        private static string GetShareName(string location)
        {
            var root = Path.GetPathRoot(location);

            if (Uri.TryCreate(root, UriKind.Absolute, out var uri))
            {
                var shareName = uri.Segments.LastOrDefault();
                return shareName;
            }

            return null;
        }

        /// <summary>
        /// RelativePath is location relative to its root: dir\f.txt for \\host\share\dir\f.txt, and
        /// "." when location is the root itself.
        /// </summary>
        private static ResourcePath GetResourcePath(string location)
        {
            return new ResourcePath
            {
                ShareName = GetShareName(location),
                RelativePath = Path.GetRelativePath(Path.GetPathRoot(location), location)
            };
        }
    }
}
