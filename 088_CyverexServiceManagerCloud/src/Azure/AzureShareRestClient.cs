/*
 * Implements the storage client interface against Azure file shares with an account name and key,
 * addressing each file by a location whose path root names the share. Every operation turns the
 * location into a share name and a relative path, builds a new share, directory or file client
 * from a connection string, and makes its call. Uploads create the file at full length in its
 * directory and then hand off to the base range copy. Listing reads all pages synchronously. Text
 * reads log failures and return null, while folder listing rethrows translated errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Cloud.Azure
{
  /// <summary>
  /// Holds the share name and the item's path inside that share, both taken from one location.
  /// </summary>
  internal class ResourcePath
  {
    internal string ShareName { get; set; }
    internal string RelativePath { get; set; }
  }
  internal class AzureShareRestClient : AzureShareClientBase, IStorageClient
  {
    private readonly string _account;
    private readonly string _password;

    public AzureShareRestClient(
      ILog logger,
      IOptions<AzureShareClientSettings> options,
      IFactory<IStreamRangeReader> readerFactory,
      IPerfCounterService perfCounterService,
      string account, string password) : base(options, readerFactory, perfCounterService, logger)
    {
      _account = account;
      _password = password;
    }

    public async Task CopyStreamAsync(Stream sourceStream, string location, CancellationToken token)
    {
      ShareFileClient fileClient = null;

      try
      {
        var folder = Path.GetDirectoryName(location);
        var fileName = Path.GetFileName(location);
        var resource = GetResourcePath(folder);

        _logger.Info($"Copying stream to Azure share {resource.ShareName} Account: {_account} Size: {sourceStream.Length} Folder: {resource.RelativePath}");

        // The file is created with the stream's full length before any range is written, because
        // the base copy uploads ranges into an existing file of that size.
        fileClient = await new ShareDirectoryClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions())
          .CreateFileAsync(
            fileName,
            sourceStream.Length,
            httpHeaders: null,
            metadata: null,
            smbProperties: null,
            filePermission: null,
            conditions: null);
      }
      catch (Exception ex)
      {
        // Only setup failures are logged here; errors during the range copy below reach the caller
        // without this log entry.
        _logger.Error("Failed to init Azure share client. Location: " + location, ex);
        throw;
      }

      await CopyStreamAsync(sourceStream, fileClient, token);
    }

    public async Task CreateFolderAsync(string location, bool checkWriteAccess)
    {
      var resource = GetResourcePath(location);

      try
      {
        var client = new ShareDirectoryClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions());
        // The directory is created only when it is absent, so an existing folder is not an error.
        if ((await client.ExistsAsync())?.Value != true)
        {
          await client.CreateAsync();
        }
      }
      catch (Exception ex)
      {
        _logger.Warn("Failed to create catalog " + location, ex);
        throw;
      }
    }

    public async Task<bool> FileExistsAsync(string location)
    {
      var resource = GetResourcePath(location);
      return (await new ShareFileClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions()).ExistsAsync())?.Value ?? false;
    }

    public async Task<StorageSize> GetSizeAsync(string location)
    {
      var result = new StorageSize();
      var shareClient = new ShareClient(CreateConnectionString(), GetShareName(location), CreateOptions());

      var stats = await shareClient.GetStatisticsAsync();
      var props = await shareClient.GetPropertiesAsync();

      // Quota is in GiB, so a quota of 100 becomes 107374182400 bytes. Free space is set only when
      // both capacity and usage are known.
      result.Capacity = (long)props?.Value?.QuotaInGB * 1024 * 1024 * 1024;
      result.UsedSpace = stats.Value?.ShareUsageInBytes;
      if (result.Capacity != null && result.UsedSpace != null)
      {
        result.FreeSpace = result.Capacity - result.UsedSpace;
      }

      return result;
    }

    public Task<IEnumerable<string>> ListFilesAsync(string folderPath, string extension)
    {
      var result = ListShareItems(folderPath, folders: false, silent: true);
      if (result != null && !string.IsNullOrEmpty(extension))
      {
        // The suffix match ignores case, so ".VHD" matches "disk.vhd".
        result = result.Where(file => 
          file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
      }

      return Task.FromResult(result);
    }

    public Task<IEnumerable<string>> ListFoldersAsync(string folderPath)
      => Task.FromResult(ListShareItems(folderPath, folders: true, silent: false));

    public async Task<Stream> OpenSourceStreamAsync(string path)
    {
      var resource = GetResourcePath(path);

      return (await new ShareFileClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions())
        .DownloadAsync())?.Value?.Content;
    }

    public async Task<string> ReadTextFileAsync(string location)
    {
      try
      {
        var fileLocation = GetResourcePath(location);

        var client = new ShareFileClient(CreateConnectionString(), fileLocation.ShareName, fileLocation.RelativePath, CreateOptions());
        return await base.ReadTextFileAsync(client);
      }
      catch (Exception ex)
      {
        _logger.Warn("Failed to read file " + location, ex);
      }

      // Any failure, including a missing file, is logged as a warning and returned here as null.
      return null;
    }

    public async Task RemoveFileAsync(string location)
    {
      var resource = GetResourcePath(location);
      await new ShareFileClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions()).DeleteIfExistsAsync();
    }

    public async Task<long> GetFileSizeAsync(string location)
    {
      var resource = GetResourcePath(location);
      var response = await new ShareFileClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions()).GetPropertiesAsync();
      return response.Value.ContentLength;
    }

    public async Task WriteTextFileAsync(string location, string content)
    {
      var source = new MemoryStream(Encoding.UTF8.GetBytes(content));

      // The text is encoded as UTF-8 bytes and goes through the same create-and-range-upload path
      // as any stream.
      await CopyStreamAsync(source, location, CancellationToken.None);
    }

    public async Task DownloadFileAsync(string path, Stream destinationStream, CancellationToken token = default)
    {
      using (var sourceStream = await OpenSourceStreamAsync(path))
      {
        await sourceStream.CopyToAsync(destinationStream, CopyBufferSize);
      }
    }

    #region Private Methods

    private IEnumerable<string> ListShareItems(string folderPath, bool folders, bool silent)
    {
      var resource = GetResourcePath(folderPath);

      try
      {
        var dirClient = new ShareDirectoryClient(CreateConnectionString(), resource.ShareName, resource.RelativePath, CreateOptions());
        var options = new ShareDirectoryGetFilesAndDirectoriesOptions { Traits = ShareFileTraits.None };
        // All pages are fetched synchronously. Each matching item is returned as folderPath joined
        // with the item's name, not as a path relative to the share.
        var items = dirClient.GetFilesAndDirectories(options).AsPages().SelectMany(page => page.Values)
          .Where(item => item.IsDirectory == folders)
          .Select(item => Path.Combine(folderPath, item.Name))
          .ToArray();

        return items;
      }
      catch (Exception ex)
      {
        _logger.Warn("Failed to enum share items under " + folderPath, ex);
        if (!silent)
        {
          // Errors are rethrown, translated, only when silent is false; the silent path falls
          // through to an empty array.
          throw TranslateAzureError(ex);
        }
      }

      return Array.Empty<string>();
    }

    private static ResourcePath GetResourcePath(string location)
    {
      return new ResourcePath
      {
        ShareName = GetShareName(location),
        RelativePath = Path.GetRelativePath(Path.GetPathRoot(location), location)
      };
    }

    private static string GetShareName(string location)
    {
      // The path root is parsed as an absolute URI and its last segment is taken as the share
      // name; a root that is not an absolute URI gives null.
      if (Uri.TryCreate(Path.GetPathRoot(location), UriKind.Absolute, out var result))
      {
        return result.Segments.LastOrDefault();
      }

      return null;
    }

    private static Exception TranslateAzureError(Exception ex)
    {
      var message = ex?.Message;
      if (string.IsNullOrEmpty(message))
      {
        return ex;
      }

      // The message is cut at the "\nRequestId:" marker, and the shorter text is wrapped in a
      // ServerErrorException with the original as inner exception. Messages without the marker,
      // and empty messages, return the original exception.
      var requestIndex = message.IndexOf("\nRequestId:");
      if (requestIndex != -1)
      {
        return new ServerErrorException(message.Substring(0, requestIndex), ex);
      }

      return ex;
    }

    /// <summary>
    /// Only the part after the last backslash of the account is used as the account name, so
    /// "domain\acct" becomes "acct"; the password is used as the account key.
    /// </summary>
    private string CreateConnectionString() => $"DefaultEndpointsProtocol=https;AccountName={_account?.Split("\\")?.LastOrDefault()};AccountKey={_password};EndpointSuffix=core.windows.net";

    #endregion

  }
}
