using System;
using Microsoft.Management.Infrastructure;
using Cyverex.Agent.Backup.WMIEnum;
using DriveType = Cyverex.Agent.Backup.WMIEnum.DriveType;
using Cyverex.Agent.Backup.WMIError;

namespace Cyverex.Agent.Backup.WMI2
{
    /// <summary>
    /// MSFT_Volume WMI binding
    /// </summary>
    public class MsftVolume : WmiNsStorageBase
    {
        private CimInstance _volume;

        /// <summary>
        /// Constructor wrapping an existing WMI instance
        /// </summary>
        /// <param name="volume">WMI instance</param>
        public MsftVolume(CimInstance volume)
        {
            this._volume = volume;
        }

        /// <summary>
        /// WMI instance representation
        /// </summary>
        public CimInstance Volume
        {
            get
            {
                // Unlike the partition wrapper there is no query fallback, so a wrapper built with
                // null, or used after Dispose, throws on every property read.
                if (_volume == null)
                {
                    throw new CimException("Volume not found");
                }
                return _volume;
            }
        }

        /// <summary>
        /// Format the Volume into a Windows File System
        /// </summary>
        /// <param name="fileSystemType">File System Type (NTFS | REFS | FAT | FAT32)</param>
        /// <param name="label">Volume label</param>
        /// <param name="force">Force formatting</param>
        /// <param name="compress">Enable File System Compression (when NTFS)</param>
        public uint Format(FileSystemType fileSystemType, string label, bool force, bool compress)
        {
            // Integrity streams are requested only for ReFS; for other file systems the value
            // stays null so the provider applies its default.
            bool? setIntegrityStream = fileSystemType == FileSystemType.ReFS ? true : null;
            // Compression is passed only for NTFS; on any other file system the compress argument
            // is ignored and false is sent.
            bool fsCompress = compress && fileSystemType == FileSystemType.NTFS;
            var parameters = new CimMethodParametersCollection
            {
                CimMethodParameter.Create("FileSystem", fileSystemType.ToString(), CimType.String, CimFlags.In),
                CimMethodParameter.Create("FileSystemLabel", label, CimType.String, CimFlags.In),
                CimMethodParameter.Create("AllocationUnitSize", null, CimType.UInt32, CimFlags.In),
                CimMethodParameter.Create("Full", false, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("Force", force, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("Compress", fsCompress, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("ShortFileNameSupport", null, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("SetIntegrityStreams", setIntegrityStream, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("UseLargeFRS", null, CimType.Boolean, CimFlags.In),
                CimMethodParameter.Create("DisableHeatGathering", null, CimType.Boolean, CimFlags.In),
            };
            // Uses the field directly rather than Volume, so a null instance fails inside
            // InvokeMethod instead of with "Volume not found".
            var result = (uint)Session.InvokeMethod(_volume, "Format", parameters).ReturnValue.Value;
            WmiError.ThrowOnError(result);
            return result;
        }

        /// <summary>
        /// The drive letter assigned to this Volume
        /// </summary>
        public char? DriveLetter => (char?)Volume.CimInstanceProperties["DriveLetter"].Value;

        /// <summary>
        /// Full Path
        /// </summary>
        public string Path => (string)Volume.CimInstanceProperties["Path"].Value;

        /// <summary>
        /// Health Status
        /// </summary>
        public HealthStatus HealthStatus => (HealthStatus)Volume.CimInstanceProperties["HealthStatus"].Value;

        /// <summary>
        /// File System
        /// </summary>
        public string FileSystem => (string)Volume.CimInstanceProperties["FileSystem"].Value;

        /// <summary>
        /// File System Label
        /// </summary>
        public string FileSystemLabel => (string)Volume.CimInstanceProperties["FileSystemLabel"].Value;

        /// <summary>
        /// File System Type
        /// </summary>
        public FileSystemType FileSystemType => (FileSystemType)Volume.CimInstanceProperties["FileSystemType"].Value;

        /// <summary>
        /// Total Size (bytes)
        /// </summary>
        public ulong Size => (ulong)Volume.CimInstanceProperties["Size"].Value;

        /// <summary>
        /// Free Size (bytes)
        /// </summary>
        public ulong SizeRemaining => (ulong)Volume.CimInstanceProperties["SizeRemaining"].Value;

        /// <summary>
        /// Drive Type
        /// </summary>
        public DriveType DriveType => (DriveType)(uint)Volume.CimInstanceProperties["DriveType"].Value;

        /// <summary>
        /// Dedup Mode
        /// </summary>
        public uint DedupMode => (uint)Volume.CimInstanceProperties["DedupMode"].Value;


        /// <summary>
        /// Dispose the object
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Instance first, then the session, matching the partition wrapper; both can be called
            // again harmlessly because each step checks for null.
            this._volume?.Dispose();
            this._volume = null;
            CloseSession();
        }
    }
}
