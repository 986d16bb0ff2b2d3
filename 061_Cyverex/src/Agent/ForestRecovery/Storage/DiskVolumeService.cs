/*
 * Resolves the volume mount point of a path and the free space on it through Win32 calls.
 * Environment variables in the path are expanded first. Any failure is logged as a warning and
 * rethrown as an ApplicationException that wraps the original and carries a resource message with
 * the path. Both methods run synchronously and return completed tasks.
 */
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using System;
using System.Text;
using System.Threading.Tasks;
using Vanara.PInvoke;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class DiskVolumeService : IDiskVolumeService
    {
        private readonly ILog log;

        public DiskVolumeService(ILog log)
        {
            this.log = log;
        }
        public Task<string> GetVolumeAsync(string filePath)
        {
            try
            {
                filePath = Environment.ExpandEnvironmentVariables(filePath);

                StringBuilder vol = new StringBuilder(1024);
                // GetVolumePathName returns the mount point containing the path, e.g. D:\ for
                // D:\Data\file.bak, into a 1024-character buffer.
                if (!Kernel32.GetVolumePathName(filePath, vol, (uint)vol.Capacity))
                {
                    Win32Error.ThrowLastError();
                }
                return Task.FromResult(vol.ToString());
            }
            catch (Exception ex)
            {
                log.Warn($"Unable to determine volume for {filePath}", ex);
                throw new ApplicationException(string.Format(Resources.Errors.VolumeUnableDetermine, filePath, ex.Message),ex );
            }
        }

        public Task<long> GetVolumeFreeSpaceAsync(string filePath)
        {
            try
            {
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                // The first out value is the free space available to the calling user, which can
                // be less than the total free bytes when quotas apply; only that value is
                // returned.
                var res = Kernel32.GetDiskFreeSpaceEx(filePath, out var retBytes, out var totalBytes, out var totalFreeBytes);
                if (!res)
                {
                    Win32Error.ThrowLastError();
                }
                return Task.FromResult((long)retBytes);
            }
            catch (Exception ex)
            {
                log.Warn($"Unable to determine volume space for {filePath}", ex);
                throw new ApplicationException(string.Format(Resources.Errors.VolumeUnableGetSize, filePath, ex.Message),ex);
            }
        }
    }
}
