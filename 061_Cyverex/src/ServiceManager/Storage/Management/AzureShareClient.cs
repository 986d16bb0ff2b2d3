/*
 * Implements Azure Files access over REST: copying streams into files, reading, writing, deleting
 * and checking files, listing folder contents and reading share quota and usage. Callers name a
 * resource in one of two ways: a UNC-style location with an account name and key, or a file URI
 * with a SAS token or shared key. A location is turned into a connection string, a share name and
 * a relative path. Uploads split the source into fixed-size ranges, read them through one
 * StreamRangeReader and send them with configured concurrency. When a location's host is an IP
 * address, GetResourcePath or CreateClient stores it in _ipAddress, and the next CreateOptions
 * call takes it and clears it, so that client's sockets connect to that IP; DnsCache entries
 * override it per host.
 */
namespace Cyverex.ServiceManager.Storage.Management
{
    using Azure;
    using Azure.Core;
    using Azure.Core.Pipeline;
    using Azure.Storage;
    using Azure.Storage.Files.Shares;
    using Azure.Storage.Files.Shares.Models;

    using log4net;

    using Management.Contracts;
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    using Cyverex.Agent.ForestRecovery.Common.Contracts.Exceptions;
    using Cyverex.Agent.ForestRecovery.Storage.Options;

    using Microsoft.Extensions.Options;
    using System;
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    using Contracts;

    public class AzureShareClient : IAzureShareClient, IShareClient
    {
        private readonly ILog logger;
        /// <summary>
        /// Address passed from GetResourcePath or CreateClient to the next CreateOptions call,
        /// which copies it into that client's connect callback and resets it to null; the IP is
        /// only used when those calls happen in that order.
        /// </summary>
        private string? _ipAddress;
        private readonly AzureShareClientConfig _config;
        /// <summary>
        /// Host-to-address overrides that ConnectCollbackAsync consults before the IP taken from
        /// the location; keys match host names without regard to case, and callers fill it through
        /// DnsCache.
        /// </summary>
        private Dictionary<string, string> _dnsCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AzureShareClient(ILog logger, IOptions<AzureShareClientConfig> clientOptions)
        {
            this.logger = logger;
            _config = clientOptions.Value;
        }

        public bool IsRestClient => true;

        public Dictionary<string, string> DnsCache => _dnsCache;

        /// <summary>
        /// Read each time CreateOptions runs: when set, the handler built there accepts any server
        /// certificate, while clients built earlier keep the setting they were made with.
        /// </summary>
        public bool SkipCertificateValidationCheck { get; set; }

        /// <summary>
        /// Splits location into folder and file name, resolves the folder to a share and relative
        /// path, creates the file at the stream's full length and then uploads its content range by
        /// range. Only setup failures are logged and rethrown here; upload errors come straight
        /// from the private overload.
        /// </summary>
        public async Task CopyStreamAsync(Stream sourceStream, string account, string password, string location, CancellationToken token)
        {
            ShareFileClient? fileClient = null;
            try
            {
                var folderPath = Path.GetDirectoryName(location);
                var fileName = Path.GetFileName(location);
                var resource = GetResourcePath(folderPath);
                logger.Info($"Copying stream to Azure share {resource.ShareName} Account: {account} Size: {sourceStream.Length} Folder: {resource.RelativePath}");
                // GetResourcePath above must run before CreateOptions so an IP host in the
                // location is picked up for this client.
                fileClient = (ShareFileClient)(await new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath, CreateOptions()).CreateFileAsync(fileName, sourceStream.Length));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init Azure share client. Location: " + location, ex);
                throw;
            }

            await CopyStreamAsync(sourceStream, fileClient, token);
        }

        public async Task CopyStreamAsync(Stream sourceStream, Uri targetUri, string accessKey, CancellationToken token)
        {
            // The URI names its own host, so no IP left by an earlier location applies.
            _ipAddress = null;
            // The file is created at the stream's length first, then filled by the range upload.
            var fileClient = new ShareFileClient(targetUri, credential: new AzureSasCredential(accessKey), CreateOptions());
            await fileClient.CreateAsync(sourceStream.Length, cancellationToken: token);
            await CopyStreamAsync(sourceStream, fileClient, token);
        }

        private async Task CopyStreamAsync(Stream sourceStream, ShareFileClient fileClient, CancellationToken token)
        {
            var rangeSize = _config.RangeSizeMb * 1024 * 1024;
            var streamPartSize = _config.SourceStreamPrefetchSizeMb * 1024 * 1024;
            var threadCount = _config.ConcurrentThreadCount;
            var streamLength = sourceStream.Length;
            var ranges = new List<HttpRange>();
            // Sizes are configured in MiB; with RangeSizeMb 4 a 10,485,760-byte stream gives
            // ranges (0, 4,194,304), (4,194,304, 4,194,304) and (8,388,608, 2,097,152). An empty
            // stream gives no ranges, so the file keeps its created size of zero.
            for (long offset = 0;offset < streamLength;offset+=rangeSize)
            {
                ranges.Add(new HttpRange(offset, Math.Min(rangeSize, streamLength - offset)));
            }

            // Used only to count finished ranges for progress logging; a concurrent bag lets
            // callbacks running at the same time add to it.
            var copiedRanges = new ConcurrentBag<HttpRange>();

            // One reader serves every range, so a part it reads from the source can supply several
            // neighbouring ranges.
            var reader = new StreamRangeReader(logger, sourceStream, new RangeReaderParameters
            {
                StreamPartSize = streamPartSize,
            });

            // threadCount, the configured ConcurrentThreadCount, is passed to PartitionAsync with
            // the per-range upload.
            await ranges.PartitionAsync(threadCount, async range =>
            {
                // The read ignores the caller's token and only the upload below observes it; the
                // buffer is shorter than the range if the source ends early.
                var buffer = await reader.GetRangeAsync(range.Offset, range.Length.Value, CancellationToken.None);

                using var dataStream = new MemoryStream(buffer);
                await fileClient.UploadRangeAsync(range, dataStream, transactionalContentHash: null, progressHandler: null, conditions: null, cancellationToken: token);

                copiedRanges.Add(range);
                logger.Info($"Copied {copiedRanges.Count} of {ranges.Count} ranges");
            });
        }

        /// <summary>
        /// Reading a share as a source stream is not available through this client; callers always
        /// get NotSupportedException.
        /// </summary>
        public Task<Stream> OpenSourceStreamAsync(string account, string password, string location)
        {
            throw new NotSupportedException();
        }

        public async Task<StorageSize> GetSizeAsync(string account, string password, string location)
        {
            var size = new StorageSize();

            // Quota and usage come from two separate calls on the share named by the location
            // root; no CreateOptions is used here, so neither IP nor DNS overrides apply.
            var shareClient = new ShareClient(CreateConnectionString(account, password), GetShareName(location));
            var stats = await shareClient.GetStatisticsAsync();
            var share = await shareClient.GetPropertiesAsync();

            // Quota is reported in GiB and scaled to bytes: a quota of 100 gives 107,374,182,400.
            size.Capacity = (long)share?.Value?.QuotaInGB * 1024L * 1024L * 1024L;
            size.UsedSpace = stats.Value?.ShareUsageInBytes;

            // Free space is set only when both figures are known; otherwise it keeps its default.
            if (size.Capacity != null && size.UsedSpace != null)
                size.FreeSpace = size.Capacity.Value - size.UsedSpace.Value;

            return size;
        }

        public async Task<long> GetFileSizeAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);
            var fileClient = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath, CreateOptions());
            var fileProperties = await fileClient.GetPropertiesAsync();
            return fileProperties.Value.ContentLength;
        }

        public async Task<bool> FileExistsAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);
            var fileClient = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath, CreateOptions());
            // A missing response value counts as not existing.
            return (await fileClient.ExistsAsync())?.Value ?? false;
        }

        public async Task<bool> FileExistsAsync(Uri fileUri, string accessKey)
        {
            // SAS-based clients here use default options, so the custom transport, retry settings
            // and IP and DNS overrides do not apply.
            var client = new ShareFileClient(fileUri, credential: new AzureSasCredential(accessKey), options: null);
            return (await client.ExistsAsync())?.Value ?? false;
        }

        public async Task<bool> FileExistsAsync(Uri fileUri, string accountName, string accountKey)
        {
            // Shared key credentials; CreateClient also routes an IP host through the connect
            // callback.
            return (await CreateClient(fileUri, accountName, accountKey).ExistsAsync())?.Value ?? false;
        }

        /// <summary>
        /// Returns null both when the file has no content and when any step fails; failures are
        /// only logged as warnings.
        /// </summary>
        public async Task<string?> ReadTextFileAsync(Uri fileUri, string accessKey)
        {
            try
            {
                var client = new ShareFileClient(fileUri, credential: new AzureSasCredential(accessKey), options: null);
                return await ReadTextFileAsync(client);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to read file {fileUri}", ex);
            }

            return null;
        }

        public async Task WriteTextFileAsync(Uri fileUri, string accessKey, string content)
        {
            var client = new ShareFileClient(fileUri, credential: new AzureSasCredential(accessKey), options: null);
            using var source = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
            // Created at the UTF-8 byte length first; empty content gives a zero-length file and
            // no range uploads.
            await client.CreateAsync(source.Length);
            await CopyStreamAsync(source, client, CancellationToken.None);
        }

        public async Task RemoveFileAsync(Uri fileUri, string accessKey)
        {
            var client = new ShareFileClient(fileUri, credential: new AzureSasCredential(accessKey), options: null);
            // No error is raised when the file is already absent.
            await client.DeleteIfExistsAsync();
        }

        public async Task<string?> ReadTextFileAsync(string account, string password, string location)
        {
            try
            {
                var resource = GetResourcePath(location);
                // Built without CreateOptions, so this read uses the SDK's default transport and
                // retry settings.
                var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
                return await ReadTextFileAsync(client);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to read file " + location, ex);
            }

            return null;
        }

        public async Task DownloadFileAsync(Uri fileUri, string accessKey, Stream destinationStream)
        {
            var client = new ShareFileClient(fileUri, credential: new AzureSasCredential(accessKey), options: null);
            // No cancellation is possible through this overload.
            await ReadFileAsync(client, destinationStream, CancellationToken.None);
        }

        public async Task DownloadFileAsync(string location, string account, string password, Stream destinationStream, CancellationToken cancellationToken)
        {
            var resource = GetResourcePath(location);
            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath, CreateOptions());
            await ReadFileAsync(client, destinationStream, cancellationToken);
        }

        private async Task<string?> ReadTextFileAsync(ShareFileClient client)
        {
            // Buffers the whole file in memory, then decodes it as UTF-8.
            var response = await client.DownloadAsync();
            if (response?.Value?.Content != null)
            {
                using var memoryStream = new MemoryStream();
                await response.Value.Content.CopyToAsync(memoryStream);
                return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            return null;
        }

        private async Task ReadFileAsync(ShareFileClient client, Stream destinationStream, CancellationToken cancellationToken)
        {
            // The token covers only the copy, not the download request itself; the copy moves data
            // in 4 MiB chunks.
            var response = await client.DownloadAsync();
            if (response?.Value?.Content != null)
            {
                await response.Value.Content.CopyToAsync(destinationStream, bufferSize: 4 * 1024 * 1024, cancellationToken);
            }
        }

        public async Task RemoveFileAsync(string account, string password, string location)
        {
            var resource = GetResourcePath(location);

            var client = new ShareFileClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
            await client.DeleteIfExistsAsync();
        }

        public async Task WriteTextFileAsync(string account, string password, string location, string content)
        {
            using var source = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
            // The location-based CopyStreamAsync creates the file and uploads the UTF-8 bytes in
            // ranges.
            await CopyStreamAsync(source, account, password, location, CancellationToken.None);
        }

        public async Task CreateFolderAsync(string account, string password, string location, bool checkWriteAccess)
        {
            var resource = GetResourcePath(location);
            try
            {
                var shareDirectoryClient = new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
                // Creates the directory named by the relative path only when it is not already
                // present; failures are logged as warnings and rethrown.
                if ((await shareDirectoryClient.ExistsAsync())?.Value != true)
                {
                    await shareDirectoryClient.CreateAsync();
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
            // Folder listing rethrows failures through TranslateAzureError, while file listing
            // returns an empty list on failure.
            return Task.FromResult(ListShareItems(account, password, folderPath, folders: true, silent: false));
        }

        public Task<IEnumerable<string>> ListFilesAsync(string account, string password, string folderPath, string? extension = null)
        {
            var files = ListShareItems(account, password, folderPath, folders: false, silent: true);
            if (files != null && !string.IsNullOrEmpty(extension))
            {
                // The suffix match ignores case: extension .bak keeps both a.bak and b.BAK.
                files = files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            return Task.FromResult(files);
        }

        /// <summary>
        /// Returns each item as folderPath joined with its name, keeping directories when folders
        /// is true and files otherwise.
        /// </summary>
        private IEnumerable<string> ListShareItems(string account, string password, string folderPath, bool folders, bool silent = true)
        {
            var resource = GetResourcePath(folderPath);

            try
            {
                var directoryClient = new ShareDirectoryClient(CreateConnectionString(account, password), resource.ShareName, resource.RelativePath);
                var result = directoryClient.GetFilesAndDirectories(new ShareDirectoryGetFilesAndDirectoriesOptions { Traits = ShareFileTraits.None })
                                .AsPages()
                                .SelectMany(b => b.Values)
                                .Where(b => b.IsDirectory == folders)
                                .Select(b => Path.Combine(folderPath, b.Name));

                // Pages are fetched lazily, so materializing inside the try makes listing errors
                // land in the catch below.
                return result.ToArray();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to enum share items under " + folderPath, ex);
                if (!silent)
                    throw TranslateAzureError(ex);
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Drops the request details the service appends: a message made of some text, a newline
        /// and RequestId:... becomes a ServerErrorException carrying only that text, with the
        /// original as inner exception. Messages without that marker return the original exception
        /// unchanged.
        /// </summary>
        private static Exception TranslateAzureError(Exception ex)
        {
            var message = ex?.Message;
            if (string.IsNullOrEmpty(message))
                return ex!;

            var requestIndex = message.IndexOf("\nRequestId:");
            if (requestIndex != -1)
                return new ServerErrorException(message.Substring(0, requestIndex), ex);

            return ex!;
        }

        /// <summary>
        /// Only the part after the last backslash of account is used, so corp\store1 gives
        /// AccountName store1; the endpoint is always HTTPS with the core.windows.net suffix.
        /// </summary>
        private static string CreateConnectionString(string? account, string password) =>
            string.Concat(new string?[]
                    {
                        "DefaultEndpointsProtocol=https;AccountName=",
                        account?.Split("\\").LastOrDefault(),
                        ";AccountKey=",
                        password,
                        ";EndpointSuffix=core.windows.net"
                    });

        private static string GetShareName(string location)
        {
            // On Windows a location such as \\host\share\dir\f.txt has root \\host\share, which
            // parses as a file URI whose last segment is share; a root that is not an absolute URI
            // gives null.
            var loc = Path.GetPathRoot(location);
            if (Uri.TryCreate(loc, UriKind.Absolute, out var uri))
            {
                return uri.Segments.LastOrDefault();
            }

            return null;
        }

        private ResourcePath GetResourcePath(string location)
        {
            _ipAddress = IsIPAddress(location, out var ipAddress) ? ipAddress : null;

            return new ResourcePath
            {
                ShareName = GetShareName(location),
                RelativePath = Path.GetRelativePath(Path.GetPathRoot(location), location),
            };
        }

        private ShareFileClient CreateClient(Uri uri, string accountName, string accountKey)
        {
            // Records the URI host when it is an IP address, so the options built next route to
            // it.
            _ipAddress = IsIPAddress(uri.Host, out var ipAddress) ? ipAddress : null;
            return new ShareFileClient(uri,
                credential: new StorageSharedKeyCredential(accountName, accountKey), CreateOptions()
            );
        }

        /// <summary>
        /// Each call builds a new handler and HttpClient, so each client gets its own connections
        /// and the certificate and IP settings current at that moment.
        /// </summary>
        private ShareClientOptions CreateOptions()
        {
            logger.Info("Enter CreateOptions");


            var httpClientHandler = new SocketsHttpHandler();

            if (SkipCertificateValidationCheck)
                httpClientHandler.SslOptions.RemoteCertificateValidationCallback = (object certificatemessage, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) => true;

            // The IP is copied into a local for the callback and the field cleared, so it applies
            // to this client only.
            var ipAddress = _ipAddress;
            _ipAddress = null;
            httpClientHandler.ConnectCallback = (context, cancellationToken) => ConnectCollbackAsync(context, ipAddress, cancellationToken);

            var shareClientOptions = new ShareClientOptions(ShareClientOptions.ServiceVersion.V2020_10_02)
            {
                Transport = new HttpClientTransport(new HttpClient(httpClientHandler)
                    {
                        Timeout = Timeout.InfiniteTimeSpan       // see https://github.com/Azure/azure-sdk-for-net/issues/15832
                    }),
            };

            // Configured values replace SDK defaults only when set, and their units differ:
            // NetworkTimeout in seconds, Delay in milliseconds, MaxDelay in minutes.
            if (_config.NetworkTimeout != null)
                shareClientOptions.Retry.NetworkTimeout = TimeSpan.FromSeconds(_config.NetworkTimeout.Value);
            if (_config.MaxRetries != null)
                shareClientOptions.Retry.MaxRetries = _config.MaxRetries.Value;
            if (_config.Delay != null)
                shareClientOptions.Retry.Delay = TimeSpan.FromMilliseconds(_config.Delay.Value);
            if (_config.MaxDelay != null)
                shareClientOptions.Retry.MaxDelay = TimeSpan.FromMinutes(_config.MaxDelay.Value);

            logger.Info("ShareClientOptions.Retry");
            logger.Info($"  .NetworkTimeout: {shareClientOptions.Retry.NetworkTimeout}");
            logger.Info($"  .MaxRetries: {shareClientOptions.Retry.MaxRetries}");
            logger.Info($"  .Delay: {shareClientOptions.Retry.Delay}");
            logger.Info($"  .MaxDelay: {shareClientOptions.Retry.MaxDelay}");

            return shareClientOptions;
        }

        /// <summary>
        /// Chooses where the socket connects: a DnsCache entry for the requested host comes first,
        /// then the IP captured for this client, otherwise the requested host itself. The port is
        /// always the requested one.
        /// </summary>
        private async ValueTask<Stream> ConnectCollbackAsync(SocketsHttpConnectionContext context, string? ipAddress, CancellationToken cancellationToken)
        {
            // NoDelay turns off Nagle's algorithm, so small writes go out without waiting.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };

            try
            {
                var endpoint = context.DnsEndPoint;
                if (_dnsCache.TryGetValue(context.DnsEndPoint.Host, out var value))
                {
                    endpoint = new DnsEndPoint(value, context.DnsEndPoint.Port);
                }
                else if (!string.IsNullOrEmpty(ipAddress))
                {
                    endpoint = new DnsEndPoint(ipAddress, context.DnsEndPoint.Port);
                }
                await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
                // The stream takes ownership of the socket and closes it when disposed; any
                // failure before that disposes the socket in the catch.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only absolute URIs whose host parses as an IP address match; host names and relative
        /// paths give false and a null value.
        /// </summary>
        private bool IsIPAddress(string location, out string? value)
        {
            value = null;

            if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host, out var _))
            {
                value = uri.Host;
                return true;
            }
            return false;
        }
    }
}
