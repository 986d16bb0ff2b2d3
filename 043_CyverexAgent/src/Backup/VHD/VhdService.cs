/*
 * Wraps one virtual disk file at a time so a backup can create a new VHD/VHDX, a differencing
 * child of an existing one, or a writable temp child of a read-only image. Each create or open
 * path attaches the disk, brings it online and makes it writable, retrying WMI steps, then returns
 * a volume path. The disk sits in a single shared field, so a new create or open replaces the
 * previous one without closing it. Close, Delete and Dispose detach the disk, remove mount
 * directories and the temp child.
 */
using System;
using System.IO;
using System.Threading;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.WMI2;
using Cyverex.Agent.Backup.WMIEnum;
using Cyverex.Agent.Backup.WMIError;
using log4net;
using Microsoft.Extensions.Options;
using Options = Cyverex.Agent.Backup.Options;


namespace Cyverex.Agent.Backup.VHD
{
    /// <summary>
    /// Service methods for performing VHD operations
    /// </summary>
    public class VhdService : IVhdService
    {
        private bool disposedValue;
        private VirtualHardDisk? _virtualHardDisk;
        /// <summary>
        /// Set only by OpenVhd; Dispose deletes this file.
        /// </summary>
        private string? _tempVhd;
        private ILog _logger;
        private Options.BackupConfig? _options;
        /// <summary>
        /// Last path passed to SetAccessPath; Close prefers it over asking the disk.
        /// </summary>
        private string? _accessPath;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="options">Options</param>
        public VhdService(ILog logger, IOptions<Options.BackupConfig> options)
        {
            // Only OpenVhd uses this folder, so changing it affects only disks opened afterwards.
            WorkingDirectory = Path.GetTempPath();
            _logger = logger;
            _options = options.Value;
        }

        /// <summary>
        /// Working Directory used for caching
        /// </summary>
        public string WorkingDirectory { get; set; }

        /// <inheritdoc/>
        public string? VhdPath => _virtualHardDisk?.FilePath;

        /// <inheritdoc/>
        public string CreateDifferentialVhd(string path, string basePath)
        {
            // A size of 0 is passed because the child takes its layout from basePath.
            _virtualHardDisk = VirtualHardDisk.CreateVirtualHardDisk(GetDeviceTypeFromName(path), path, basePath, 0, true, _logger);
            _virtualHardDisk.Attach();
            // Attach runs once, while the steps after it go through RetryOnWmiError and may
            // repeat.
            RetryOnWmiError(_virtualHardDisk.BringOnline);
            RetryOnWmiError(_virtualHardDisk.MakeWritable);
            return RetryOnWmiError(_virtualHardDisk.GetVolumePath);
        }

        /// <inheritdoc/>
        public string CreateVhd(string path, ulong size, string label, bool compress)
        {
            _logger.Debug($"Creating VHD Size:{size}; Label: {label}");
            _virtualHardDisk = VirtualHardDisk.CreateVirtualHardDisk(GetDeviceTypeFromName(path), path, null, size, true, _logger);
            _virtualHardDisk.Attach();
            RetryOnWmiError(_virtualHardDisk.BringOnline);
            RetryOnWmiError(_virtualHardDisk.MakeWritable);

            // A lambda is needed because CreateVolume takes arguments.
            return RetryOnWmiError(() => _virtualHardDisk.CreateVolume(label, FileSystemType.NTFS, compress));
        }

        /// <inheritdoc/>
        public string OpenVhd(string pathToReadOnlyVhd)
        {
            // A GUID name keeps concurrent opens apart, and the parent's extension is kept so
            // GetDeviceTypeFromName picks the same format.
            _tempVhd = Path.Combine(WorkingDirectory, $"{Guid.NewGuid()}{Path.GetExtension(pathToReadOnlyVhd)}");
            // Same call shape as CreateDifferentialVhd, with the read-only image as the base and
            // the temp file as the new disk, so the caller's writes do not go to
            // pathToReadOnlyVhd.
            _virtualHardDisk = VirtualHardDisk.CreateVirtualHardDisk(GetDeviceTypeFromName(pathToReadOnlyVhd), _tempVhd, pathToReadOnlyVhd, 0, true, _logger);
            _virtualHardDisk.Attach();
            RetryOnWmiError(_virtualHardDisk.BringOnline);
            RetryOnWmiError(_virtualHardDisk.MakeWritable);
            return RetryOnWmiError(_virtualHardDisk.GetVolumePath);

        }

        /// <inheritdoc/>
        public void SetAccessPath(string accessPath)
        {
            _virtualHardDisk?.SetAcccessPath(accessPath);
            // Stored even when no disk exists, so a later Close still cleans up this path.
            _accessPath = accessPath;
        }

        /// <inheritdoc/>
        public string[]? AccessPath => _virtualHardDisk?.GetAccessPath();

        /// <inheritdoc/>
        public void Compact()
        {
            // Detach runs before Compact.
            _virtualHardDisk?.Detach();
            _virtualHardDisk?.Compact();
        }

        /// <summary>
        /// Close the virtual hard disk
        /// </summary>
        public void Close()
        {
            // Read before Detach so the list comes from the still-attached disk; a failure here
            // only logs and returns null.
            var accessPath = TryGetAccessPath();
            _virtualHardDisk?.Detach();
            DeleteAccessPaths(accessPath);
            // Disposes and nulls the disk, so VhdPath turns null and GetSize returns 0 afterwards.
            Dispose(true);
        }

        /// <summary>
        /// Get the AccessPath
        /// </summary>
        /// <returns>AccessPath or null</returns>
        private string[]? TryGetAccessPath()
        {
            if (!string.IsNullOrEmpty(_accessPath))
            {
                // One remembered path is used instead of querying the disk.
                return new[] { _accessPath! };
            }
            try
            {
                return AccessPath;
            }
            catch (Exception ex)
            {
                _logger.Warn("Unable to get AccessPath.", ex);
            }
            return null;
        }

        /// <summary>
        /// Delete the Access Path(s)
        /// </summary>
        /// <param name="accessPath">Path</param>
        private void DeleteAccessPaths(string[]? accessPath)
        {
            if (accessPath == null)
            {
                return;
            }

            foreach (var path in accessPath)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        _logger.Debug($"Trying to delete AccessPath {path}");
                        // Directory.Delete without the recursive flag only removes an empty
                        // folder; otherwise the error is logged and the loop moves on.
                        Directory.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Unable to delete AccessPath {path}", ex);
                }
            }
        }

        /// <summary>
        /// Delete the virtual hard disk
        /// </summary>
        public void Delete()
        {
            if (_virtualHardDisk != null)
            {
                // Captured first because Close nulls _virtualHardDisk.
                var filePath = _virtualHardDisk.FilePath;
                Close();
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Size of the virtual hard disk
        /// </summary>
        public long GetSize()
        {
            var file = _virtualHardDisk?.FilePath;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return 0;
            }

            return new FileInfo(file).Length;
        }

        /// <summary>
        /// Get the Virtual Storage Device Type enum value from the file name
        /// </summary>
        /// <param name="path">File path</param>
        /// <returns>Virtual Storage Device Type</returns>
        private VirtualStorageDeviceType GetDeviceTypeFromName(string path)
        {
            // Case-insensitive suffix check: "backup.VHDX" gives VHDX, while "backup.vhd" or any
            // other name gives VHD.
            if (path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase))
            {
                return VirtualStorageDeviceType.VHDX;
            }
            return VirtualStorageDeviceType.VHD;
        }

        /// <summary>
        /// Retry an operation when the WMI service is not running
        /// </summary>
        /// <typeparam name="T">Function Type</typeparam>
        /// <param name="func">Function to execute</param>
        /// <returns>Function Return Value</returns>
        private T RetryOnWmiError<T>(Func<T> func)
        {
            // Any exception counts as a failure. The counter starts at 1 and is incremented before
            // the check, so with the default maxRetry of 5 there are at most 4 attempts and 3
            // pauses, and the 4th failure is rethrown with its stack kept.
            var retryCount = 1;
            var maxRetry = _options?.WmiRetryCount ?? 5;
            // Passed to Thread.Sleep, so the default pauses 200 ms while blocking the calling
            // thread.
            var delay = _options?.WmiPollingTimeout ?? 200;
            while (true)
            {
                try
                {
                    _logger.Debug($"Calling {func.Method}. Attempt {retryCount}");
                    return func.Invoke();
                }
                catch (Exception ex)
                {
                    retryCount++;
                    if (retryCount >= maxRetry)
                    {
                        throw;
                    }
                    _logger.Warn($"{func.Method} failed.", ex);
                    Thread.Sleep(delay);
                }
            }
        }

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        /// <param name="disposing">Is disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // After the first call, further Dispose or Close calls skip cleanup.
            if (!disposedValue)
            {
                if (disposing)
                {
                    _virtualHardDisk?.Dispose();
                    _virtualHardDisk = null;
                    if (!string.IsNullOrEmpty(_tempVhd) && File.Exists(_tempVhd))
                    {
                        // Deleted after the disk is disposed, so the file is no longer held by it.
                        File.Delete(_tempVhd);
                    }
                }
                disposedValue = true;
            }
        }

        ///<inheritdoc/>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
