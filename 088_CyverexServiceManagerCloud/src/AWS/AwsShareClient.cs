/*
 * Implements a storage client over Amazon S3, where each path is an S3 URI split into bucket and
 * key. Every public method first runs the path through ReplaceUnsafeCharacters and then parses it
 * with AmazonS3Uri. Listing methods map the returned keys back to full URIs and restore the
 * swapped bracket characters in the names. Bucket size comes from CloudWatch metrics rather than
 * from S3. Uploads of seekable streams go through TransferUtility, and other streams go through a
 * manual multipart upload that fills one pooled buffer per part.
 */
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Newtonsoft.Json;
using System.Buffers;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    /// <summary>
    /// Holds a regional connection and an optional access key and secret that replace the
    /// connection's own credentials.
    /// </summary>
    internal class AwsShareParameters
    {
        public AwsRegionalConnection Connection;

        public string AccessKey;

        public string Secret;
    }

    internal class AwsShareClient : IStorageClient
    {
        private readonly ILog _logger;
        private readonly AmazonS3Client _client;
        private readonly AmazonCloudWatchClient _cloudWatchClient;

        public AwsShareClient(ILog logger, AwsShareParameters prms)
        {
            _logger = logger;

            // The key and secret are used only when both are non-empty, and they keep the region
            // of the given connection; otherwise the given connection is used as it is.
            var realConnection = !string.IsNullOrEmpty(prms.AccessKey) && !string.IsNullOrEmpty(prms.Secret)
                ? new AwsRegionalConnection(new AwsConnection(prms.AccessKey, prms.Secret), prms.Connection.Region.SystemName)
                : prms.Connection;

            _client = realConnection.CreateS3Client();
            _cloudWatchClient = realConnection.CreateCloudWatchClient();
        }

        public async Task CopyStreamAsync(Stream sourceStream, string path, CancellationToken token)
        {
            path = ReplaceUnsafeCharacters(path);

            using var transfer = new TransferUtility(_client);
            var amazonUri = new AmazonS3Uri(path);

            // A seekable stream can report its length, so TransferUtility takes it directly; any
            // other stream is read chunk by chunk into parts by UploadStreamAsync.
            if (sourceStream.CanSeek)
            {
                await transfer.UploadAsync(sourceStream, amazonUri.Bucket, amazonUri.Key, token);
            }
            else
            {
                await UploadStreamAsync(_client, sourceStream, amazonUri.Bucket, amazonUri.Key, token);
            }
        }

        public async Task<bool> FileExistsAsync(string path)
        {
            path = ReplaceUnsafeCharacters(path);

            var amazonUri = new AmazonS3Uri(path);

            // Any exception, including a missing object or a missing bucket, makes the result
            // false rather than propagating.
            try
            {
                var response = await _client.GetObjectMetadataAsync(
                    amazonUri.Bucket, amazonUri.Key);

                return response.HttpStatusCode == HttpStatusCode.OK;
            }
            catch
            {
            }

            return false;
        }

        public async Task<string> ReadTextFileAsync(string path)
        {
            try
            {
                // The path is replaced here and again inside OpenSourceStreamAsync; a second pass
                // changes nothing because no backslashes or brackets remain after the first.
                path = ReplaceUnsafeCharacters(path);

                using var stream = await OpenSourceStreamAsync(path);
                // OpenSourceStreamAsync returns null when the object cannot be opened, so this
                // method returns null as well.
                if (stream != null)
                {
                    using var memoryStream = new MemoryStream();
                    await stream.CopyToAsync(memoryStream);

                    // The whole object is buffered in memory and then decoded as UTF-8.
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to read file " + path, ex);
            }

            return null;
        }

        public async Task WriteTextFileAsync(string path, string content)
        {
            path = ReplaceUnsafeCharacters(path);

            using var transfer = new TransferUtility(_client);
            var amazonUri = new AmazonS3Uri(path);

            // Encoding.UTF8.GetBytes writes no byte order mark, so the stored object holds only
            // the encoded text.
            using var source = new MemoryStream(Encoding.UTF8.GetBytes(content));

            await transfer.UploadAsync(source, amazonUri.Bucket, amazonUri.Key);
        }

        public async Task RemoveFileAsync(string path)
        {
            path = ReplaceUnsafeCharacters(path);

            var amazonUri = new AmazonS3Uri(path);
            await _client.DeleteObjectAsync(amazonUri.Bucket, amazonUri.Key);
        }

        public async Task<long> GetFileSizeAsync(string path)
        {
            path = ReplaceUnsafeCharacters(path);

            var amazonUri = new AmazonS3Uri(path);

            // Only the object size attribute is requested, so the object body is not downloaded.
            var result = await _client.GetObjectAttributesAsync(new GetObjectAttributesRequest
            {
                BucketName = amazonUri.Bucket,
                Key = amazonUri.Key,
                ObjectAttributes = new List<ObjectAttributes> { new ObjectAttributes("ObjectSize") }
            });

            // If the response carries no size, the result is 0.
            return result.ObjectSize.GetValueOrDefault();
        }

        public async Task DownloadFileAsync(string path, Stream destinationStream, CancellationToken token = default)
        {
            path = ReplaceUnsafeCharacters(path);

            using var transfer = new TransferUtility(_client);
            var amazonUri = new AmazonS3Uri(path);

            // The object is streamed into the caller's stream, which stays open and remains owned
            // by the caller.
            using var stream = await transfer.OpenStreamAsync(amazonUri.Bucket, amazonUri.Key, token);

            await stream.CopyToAsync(destinationStream, token);
        }

        public async Task<Stream> OpenSourceStreamAsync(string path)
        {
            try
            {
                path = ReplaceUnsafeCharacters(path);

                using var transfer = new TransferUtility(_client);
                var amazonUri = new AmazonS3Uri(path);

                // The caller owns the returned stream and must dispose it; on any failure the
                // error is logged and null is returned.
                return await transfer.OpenStreamAsync(amazonUri.Bucket, amazonUri.Key);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to read file " + path, ex);
            }

            return null;
        }

        /// <summary>
        /// This is the capacity reported for every bucket, and no lookup of the bucket's real limit
        /// is made.
        /// </summary>
        private const long maxBucketSize = 5497558138880L;

        public async Task<StorageSize> GetSizeAsync(string path)
        {
            path = ReplaceUnsafeCharacters(path);

            var amazonUri = new AmazonS3Uri(path);
            try
            {
                // This lists BucketSizeBytes metrics for the bucket, and only the first one found
                // is used; if none exists, the used space stays 0.
                var response = await _cloudWatchClient.ListMetricsAsync(new ListMetricsRequest
                {
                    Namespace = "AWS/S3",
                    MetricName = "BucketSizeBytes",
                    Dimensions = new List<DimensionFilter>
                    {
                        new DimensionFilter { Name = "BucketName", Value = amazonUri.Bucket }
                    }
                });

                var result = new StorageSize
                {
                    Capacity = maxBucketSize,
                    UsedSpace = 0
                };

                var metric = response.Metrics.FirstOrDefault();
                if (metric != null)
                {
                    // This requests the daily average (Period 86400 seconds is one day) over the
                    // last five days.
                    var sizeResponse = await _cloudWatchClient.GetMetricStatisticsAsync(new GetMetricStatisticsRequest
                    {
                        Namespace = metric.Namespace,
                        Dimensions = metric.Dimensions,
                        MetricName = metric.MetricName,
                        Statistics = new List<string> { "Average" },
                        EndTimeUtc = DateTime.UtcNow,
                        StartTimeUtc = DateTime.UtcNow.AddDays(-5),
                        Period = 86400
                    });

                    // The newest datapoint wins. For example, averages of 2,400,000,000 one day
                    // earlier and 2,500,000,000 the day after give a used space of 2,500,000,000;
                    // with no datapoints the used space is 0.
                    result.UsedSpace = (long?)(sizeResponse.Datapoints
                        .OrderByDescending(x => x.Timestamp)
                        .FirstOrDefault()?.Average) ?? 0;
                }

                if (result.Capacity != null && result.UsedSpace != null)
                {
                    // For example, with a used space of 1,000 the free space is maxBucketSize
                    // minus 1,000.
                    result.FreeSpace = result.Capacity.Value - result.UsedSpace.Value;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed retrieving S3 bucket size from CloudWatch", ex);
            }

            // Any CloudWatch failure is logged and yields null rather than a size.
            return null;
        }

        public async Task CreateFolderAsync(string path, bool checkWriteAccess)
        {
            path = ReplaceUnsafeCharacters(path);
            var amazonUri = new AmazonS3Uri(path);

            // A folder is a zero-byte object whose key ends in '/', which makes it appear as a
            // common prefix when the parent is listed.
            await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = amazonUri.Bucket,
                Key = EnsureTrailingSlash(amazonUri.Key)
            });
        }

        public async Task<IEnumerable<string>> ListFoldersAsync(string path)
        {
            path = ReplaceUnsafeCharacters(path);
            var amazonUri = new AmazonS3Uri(path);

            // Child names are resolved against this URI; without the trailing slash, the Uri class
            // would replace the last segment instead of appending to it.
            var uriPath = new Uri(EnsureTrailingSlash(path));

            // With a prefix ending in '/' and '/' as the delimiter, S3 returns only the direct
            // children. For example, prefix "a/b/" yields the common prefix "a/b/c/" but not
            // "a/b/c/d/".
            var listFolderResponse = new ListObjectsRequest
            {
                BucketName = amazonUri.Bucket,
                Prefix = EnsureTrailingSlash(amazonUri.Key),
                Delimiter = "/",
            };

            // The paginator walks every page of results, so listings longer than one page are
            // complete.
            var folderList = await _client.Paginators.ListObjects(listFolderResponse).CommonPrefixes.ToListAsync();

            return folderList.Select(x => new Uri(uriPath, GetFileName(x.TrimEnd('/'))).ToString());
        }

        public async Task<IEnumerable<string>> ListFilesAsync(string path, string extension)
        {
            path = ReplaceUnsafeCharacters(path);
            var amazonUri = new AmazonS3Uri(path);

            var uriPath = new Uri(EnsureTrailingSlash(path));

            var listFileResponse = new ListObjectsRequest
            {
                BucketName = amazonUri.Bucket,
                Prefix = EnsureTrailingSlash(amazonUri.Key),
                Delimiter = "/"
            };

            // Because of the delimiter, only objects directly under the prefix are returned;
            // objects in deeper folders are not.
            var fileList = await _client.Paginators.ListObjects(listFileResponse).S3Objects.ToListAsync();

            // The filter is a plain suffix match on the whole key, so ".txt" also matches a key
            // such as "notes.txt"; each match becomes the parent URI plus the file name.
            return fileList.Where(x => x.Key.EndsWith(extension)).Select(x => new Uri(uriPath, GetFileName(x.Key)).ToString());
        }

        private static string EnsureTrailingSlash(string input)
        {
            // For example, "a/b" becomes "a/b/", and "a/b/" stays as it is.
            return input.EndsWith('/') ? input : input + '/';
        }

        /// <summary>
        /// This matches one or more backslashes in a row.
        /// </summary>
        private static readonly Regex regexSlashes = new("\\\\+");

        private static string ReplaceUnsafeCharacters(string input)
        {
            // Each run of backslashes becomes a single '/', so "a\\\\b" becomes "a/b"; this must
            // happen before AmazonS3Uri parses the path.
            input = regexSlashes.Replace(input, "/");

            // Square brackets are stored in keys as curly braces, so "f[1].txt" is stored as
            // "f{1}.txt".
            input = input.Replace('[', '{');
            input = input.Replace(']', '}');

            return input;
        }

        private static string RestoreUnsafeCharacters(string input)
        {
            // This reverses the bracket swap for names shown to callers, so a key that really
            // holds a brace comes back with a bracket.
            input = input.Replace('{', '[');
            input = input.Replace('}', ']');

            return input;
        }

        private static string GetFileName(string input)
        {
            input = RestoreUnsafeCharacters(input);

            var index = input.LastIndexOf('/');
            // For example, "a/b/c.txt" gives "c.txt", and input with no '/' is returned whole.
            return index < 0 ? input : input[(index + 1)..];
        }

        /// <summary>
        /// Every part except the last must be at least 5 MB in S3; parts are sent only after more
        /// than 6 MB has been buffered, so they always meet that limit.
        /// </summary>
        private const int PART_SIZE = 6 * 1024 * 1024; // 6 MB.
        private const int READ_BUFFER_SIZE = 1 * 1024 * 1024; // 1 MB.
        private async Task UploadStreamAsync(AmazonS3Client s3Client, Stream inputStream, string bucket, string key, CancellationToken cancellationToken)
        {
            _logger.Info("Start uploading to " + key);

            var initateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key
            };

            var initateResponse = await s3Client.InitiateMultipartUploadAsync(initateRequest, cancellationToken);
            _logger.Info("Initiated multi part upload with id " + initateResponse.UploadId);
            try
            {
                var partETags = new List<PartETag>();

                var readBuffer = ArrayPool<byte>.Shared.Rent(READ_BUFFER_SIZE);
                // With 1 MB reads, the buffer holds at most 6 MB before a write and 7 MB after
                // one, which fits in the 9 MB rented array. The MemoryStream cannot grow past this
                // array.
                var partBuffer = ArrayPool<byte>.Shared.Rent(9 * 1024 * 1024);
                var nextUploadBuffer = new MemoryStream(partBuffer);
                try
                {
                    var partNumber = 1;

                    int readCount;
                    // A read count of 0 marks the end of the input stream.
                    while (0 != (readCount = await inputStream.ReadAsync(readBuffer, cancellationToken)))
                    {
                        await nextUploadBuffer.WriteAsync(readBuffer.AsMemory(0, readCount), cancellationToken);

                        // For example, full 1 MB reads reach 6 MB after six reads, which is not
                        // over the limit, so the seventh read sends a 7 MB part.
                        if (PART_SIZE < nextUploadBuffer.Position)
                        {
                            var isLastPart = readCount == READ_BUFFER_SIZE;
                            var partSize = nextUploadBuffer.Position;
                            // The position is rewound so the upload reads the part from the start
                            // of the buffer.
                            nextUploadBuffer.Position = 0;

                            var uploadPartResponse = await s3Client.UploadPartAsync(new UploadPartRequest
                            {
                                BucketName = bucket,
                                Key = key,
                                UploadId = initateResponse.UploadId,
                                InputStream = nextUploadBuffer,
                                PartSize = partSize,
                                PartNumber = partNumber,
                                IsLastPart = isLastPart
                            }, cancellationToken);

                            _logger.Info($"Uploaded part {partNumber}. (Last part = {isLastPart}, Part size = {partSize}, Upload Id: {initateResponse.UploadId}");

                            // The ETag and part number of each part are collected, because the
                            // completion request must list every part.
                            partETags.Add(new PartETag
                            {
                                PartNumber = uploadPartResponse.PartNumber,
                                ETag = uploadPartResponse.ETag
                            });

                            ++partNumber;
                            // A fresh stream over the same array restarts at position 0; reusing
                            // the array is possible only because the previous part upload has
                            // already been awaited.
                            nextUploadBuffer = new MemoryStream(partBuffer);
                        }
                    }

                    // Whatever is left after end of stream goes up as a final part. An empty input
                    // sends one empty part, since completion needs at least one part.
                    if (nextUploadBuffer.Position != 0 || partETags.Count == 0)
                    {
                        var partSize = nextUploadBuffer.Position;
                        nextUploadBuffer.Position = 0;

                        var uploadPartResponse = await s3Client.UploadPartAsync(new UploadPartRequest
                        {
                            BucketName = bucket,
                            Key = key,
                            UploadId = initateResponse.UploadId,
                            InputStream = nextUploadBuffer,
                            PartSize = partSize,
                            PartNumber = partNumber,
                            IsLastPart = true // The last part is whatever is left
                        }, cancellationToken);

                        _logger.Info($"Uploaded final part. (Part size = {partSize}, Upload Id: {initateResponse.UploadId})");

                        partETags.Add(new PartETag
                        {
                            PartNumber = uploadPartResponse.PartNumber,
                            ETag = uploadPartResponse.ETag
                        });
                    }
                }
                finally
                {
                    // Both arrays go back to the pool here, even on failure, so nothing may touch
                    // them after this block.
                    ArrayPool<byte>.Shared.Return(partBuffer);
                    ArrayPool<byte>.Shared.Return(readBuffer);
                }

                var completeRequest = new CompleteMultipartUploadRequest
                {
                    BucketName = bucket,
                    Key = key,
                    UploadId = initateResponse.UploadId,
                    PartETags = partETags
                };

                await s3Client.CompleteMultipartUploadAsync(completeRequest, cancellationToken);

                _logger.Info($"Completed multi part upload. (Part count: {partETags.Count}, Upload Id: {initateResponse.UploadId})");
            }
            catch (Exception exception)
            {
                var abortMPURequest = new AbortMultipartUploadRequest
                {
                    BucketName = bucket,
                    Key = key,
                    UploadId = initateResponse.UploadId
                };

                // Aborting the upload discards any parts already sent, and the original exception
                // is then rethrown to the caller.
                await s3Client.AbortMultipartUploadAsync(abortMPURequest, cancellationToken);

                _logger.Error("Error uploading to S3", exception);

                throw;
            }
        }
    }
}
