/*
 * Shared base for Azure file share clients: it reads whole files as UTF-8 text and uploads a
 * source stream into an existing share file in fixed-size ranges. Derived clients create the
 * ShareFileClient and the file itself, then call CopyStreamAsync. That method splits the stream
 * length into ranges, reads each range through a prefetching range reader, and uploads the ranges
 * through PartitionAsync with the configured thread count. Range size, thread count and prefetch
 * size come from AzureShareClientSettings, and each uploaded range gets its own performance
 * counter.
 */
using System;
using System.Collections.Concurrent;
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
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Cloud.Azure
{
  internal abstract class AzureShareClientBase
  {
    private readonly IPerfCounterService _perfCounterService;
    private readonly IFactory<IStreamRangeReader> _readerFactory;
    private readonly AzureShareClientSettings _config;

    protected readonly ILog _logger;

    /// <summary>
    /// Four MiB buffer used when copying download streams.
    /// </summary>
    protected const int CopyBufferSize = 4 * 1024 * 1024;

    protected AzureShareClientBase(
      IOptions<AzureShareClientSettings> options,
      IFactory<IStreamRangeReader> readerFactory,
      IPerfCounterService perfCounterService,
      ILog logger)
    {
      _perfCounterService = perfCounterService;
      _readerFactory = readerFactory;
      _config = options.Value;
      _logger = logger;
    }

    /// <summary>
    /// This null result is passed as the options argument in most client constructions in the
    /// derived classes.
    /// </summary>
    protected ShareClientOptions CreateOptions()
      => null;

    protected async Task<string> ReadTextFileAsync(ShareFileClient client)
    {
      var response = await client.DownloadAsync();

      if (response?.Value?.Content != null)
      {
        using (var memoryStream = new MemoryStream())
        {
          await response.Value.Content.CopyToAsync(memoryStream, CopyBufferSize);

          // The whole file is buffered in memory and decoded as UTF-8; a response with no content
          // gives null, not an empty string.
          return Encoding.UTF8.GetString(memoryStream.ToArray());
        }
      }

      return null;
    }

    protected async Task CopyStreamAsync(Stream sourceStream, ShareFileClient fileClient, CancellationToken token)
    {
      int rangeSize = _config.RangeSizeMb * 1024 * 1024;
      int parallelism = _config.ConcurrentThreadCount;
      int prefetchSize = _config.SourceStreamPrefetchSizeMb * 1024 * 1024;

      var length = sourceStream.Length;
      var ranges = new List<HttpRange>();

      // Example: a 10 MiB stream with RangeSizeMb 4 gives ranges at 0 and at 4 MiB, each 4 MiB
      // long, and a last range at 8 MiB that is 2 MiB long. An empty stream gives no ranges and
      // uploads nothing.
      for (long offset = 0; offset < length; offset += rangeSize)
      {
        ranges.Add(new HttpRange(offset, Math.Min(rangeSize, length - offset)));
      }

      // A concurrent bag is used because range uploads may run at the same time; its count only
      // feeds the progress log.
      var copiedRanges = new ConcurrentBag<HttpRange>();
      var reader = _readerFactory.CreateInstance(sourceStream, new RangeReaderParameters { StreamPartSize = prefetchSize });

      await ranges.PartitionAsync(parallelism, async range =>
      {
        var perfCounter = _perfCounterService?.Create(
          performanceCounterClassification.outbound, counterTargetSystemType.service, fileClient.Uri.Host, fileClient.Uri.ToString(),
          requestType.stream, Schema.Contracts.severity.debug);

        try
        {
          // Only the upload observes the caller's token; the read from the range reader is given
          // CancellationToken.None.
          var data = await reader.GetRangeAsync(range.Offset, range.Length.Value, CancellationToken.None);
          using (var dataStream = new MemoryStream(data))
          {
            await fileClient.UploadRangeAsync(range, dataStream, cancellationToken: token);
            copiedRanges.Add(range);
            perfCounter?.AddProcessedBytes(data.LongLength);
            _logger.Info($"Copied {copiedRanges.Count} of {ranges.Count} ranges");
          }
        }
        finally
        {
          // The counter is disposed even when the read or the upload throws, so each range's
          // counter is closed.
          perfCounter?.Dispose();
        }
      });
    }
  }
}
