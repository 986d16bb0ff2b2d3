/*
 * Implements the storage client interface for Azure file shares addressed by full file URIs. The
 * client holds no credentials of its own, so each URI must carry whatever authorization the
 * service needs. Each call builds a ShareFileClient from the URI, and uploads create the file at
 * the source length before using the base range copy. Folder creation, listing and size queries
 * throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Cloud.Azure
{
  internal class AzureShareSasClient : AzureShareClientBase, IStorageClient
  {
    public AzureShareSasClient(
      ILog logger,
      IOptions<AzureShareClientSettings> options,
      IFactory<IStreamRangeReader> readerFactory,
      IPerfCounterService perfCounterService)
      : base(options, readerFactory, perfCounterService, logger)
    {
    }

    public async Task CopyStreamAsync(Stream sourceStream, string path, CancellationToken token)
    {
      var client = new ShareFileClient(new Uri(path), CreateOptions());
      // The file must exist at full size before the base copy uploads ranges into it.
      await client.CreateAsync(sourceStream.Length, cancellationToken: token);

      await CopyStreamAsync(sourceStream, client, token);
    }

    public async Task<bool> FileExistsAsync(string path)
      => (await new ShareFileClient(new Uri(path), CreateOptions()).ExistsAsync())?.Value ?? false;

    public async Task<string> ReadTextFileAsync(string path)
    {
      try
      {
        ShareFileClient client = new ShareFileClient(new Uri(path), CreateOptions());
        return await base.ReadTextFileAsync(client);
      }
      catch (Exception ex)
      {
        _logger.Warn("Failed to read file " + path, ex);
      }

      // Any failure, including a missing file, is logged as a warning and returned as null.
      return null;
    }

    public async Task WriteTextFileAsync(string path, string content)
    {
      ShareFileClient client = new ShareFileClient(new Uri(path), CreateOptions());
      var source = new MemoryStream(Encoding.UTF8.GetBytes(content));
      // Text writes create the file here and call the base copy directly, not the public
      // CopyStreamAsync overload.
      await client.CreateAsync(source.Length);
      await CopyStreamAsync(source, client, CancellationToken.None);
    }

    public async Task RemoveFileAsync(string path)
      => await new ShareFileClient(new Uri(path)).DeleteIfExistsAsync();

    public async Task<long> GetFileSizeAsync(string path)
    {
      var response = await new ShareFileClient(new Uri(path)).GetPropertiesAsync();
      return response.Value.ContentLength;
    }

    public async Task DownloadFileAsync(string path, Stream destinationStream, CancellationToken token = default)
    {
      using (var sourceStream = await OpenSourceStreamAsync(path))
      {
        // A null download stream is skipped, and the destination stream is left untouched.
        if (sourceStream != null)
        {
          await sourceStream.CopyToAsync(destinationStream, CopyBufferSize);
        }
      }
    }

    public async Task<Stream> OpenSourceStreamAsync(string path)
      => (await new ShareFileClient(new Uri(path)).DownloadAsync())?.Value?.Content;

    /// <summary>
    /// This URI-based client does not offer share-level or directory operations.
    /// </summary>
    public Task<StorageSize> GetSizeAsync(string path) => throw new NotSupportedException();

    public Task CreateFolderAsync(string path, bool checkWriteAccess) => throw new NotSupportedException();

    public Task<IEnumerable<string>> ListFoldersAsync(string path) => throw new NotSupportedException();

    public Task<IEnumerable<string>> ListFilesAsync(string path, string extension) => throw new NotSupportedException();
  }
}
