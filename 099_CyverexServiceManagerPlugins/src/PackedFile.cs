/*
 * Reads a password-protected zip archive from a path resolved by the file system service. It
 * either returns one entry as an in-memory stream or extracts the whole archive to a folder. The
 * archive bytes are read with retries and, when a cache period is given, kept in the cache
 * service, so later calls within that period unpack from the cached bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Plugins.Contracts;
using ICSharpCode.SharpZipLib.Zip;
using Polly;
using Polly.Retry;

namespace Cyverex.ServiceManager.Plugins
{
    /// <inheritdoc />
    public class PackedFile : IPackedFile
    {
        /// <summary>
        /// Shared by all instances: each IOException while reading the archive is retried after one
        /// second, with no retry limit.
        /// </summary>
        private static readonly AsyncRetryPolicy _retryPolicy = Polly.Policy.Handle<IOException>().WaitAndRetryForeverAsync(retryAttempt => TimeSpan.FromSeconds(1));
        private readonly ICacheService _cacheService;
        private readonly string _filePath;
        private readonly string _cacheKey;
        private readonly TimeSpan _cachePeriod;

        private const string DefaultZipPassword = "<zip-password>";

        /// <summary>
        ///默认构造函数。
        /// </summary>
        public PackedFile(ICacheService cacheService, IFileSystemService fileSystemService, string relativePath, TimeSpan? cachePeriod = null)
        {
            _cacheService = cacheService;
            _filePath = fileSystemService.GetFullPath(relativePath);
            // The key is built from the full path, so instances pointing at the same file share
            // one cache entry.
            _cacheKey = $"PackedFileKey_{_filePath}";
            // A null period becomes zero, which turns caching off.
            _cachePeriod = cachePeriod ?? TimeSpan.Zero;
        }

        private async Task<Stream> ReadPackedFileAsync(byte[] packedData, string packedFile = null)
        {
            using var stream = new MemoryStream(packedData);
            using var zip = new ZipFile(stream)
            {
                Password = DefaultZipPassword
            };
            // With no entry name, the first file entry in the archive is used and directory
            // entries are skipped.
            var zipEntry = string.IsNullOrEmpty(packedFile)
                ? zip.OfType<ZipEntry>().FirstOrDefault(x => x.IsFile)
                : zip.GetEntry(packedFile);
            // The entry is copied into a separate stream because the archive and its source stream
            // are disposed when this method returns. The position is rewound so the caller reads
            // from the start.
            var output = new MemoryStream();
            await zip.GetInputStream(zipEntry).CopyToAsync(output);
            output.Position = 0L;
            return output;
        }

        private async Task<byte[]> LoadPackedFileAsync()
        {
            return await _retryPolicy.ExecuteAsync(async () =>
            {
                return await File.ReadAllBytesAsync(_filePath);
            });
        }

        /// <inheritdoc />
        public async Task<Stream> LoadPackedFileAsync(string archivedFile = null)
        {
            byte[] packedData;
            if (_cachePeriod == TimeSpan.Zero)
            {
                packedData = await LoadPackedFileAsync();
            }
            else
            {
                packedData = await _cacheService.GetOrAddAbsoluteAsync(_cacheKey, async () => await LoadPackedFileAsync(), _cachePeriod);
            }
            return await ReadPackedFileAsync(packedData, archivedFile);
        }

        /// <inheritdoc />
        public void Extract(string target)
        {
            var fastZip = new FastZip
            {
                Password = DefaultZipPassword
            };
            // Reads the archive straight from disk, without the cache or the retry policy.
            fastZip.ExtractZip(_filePath, target, fileFilter: "");
        }
    }
}
