using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Cyverex.Agent.Backup.WMI2;
using Cyverex.Agent.Backup.WMIEnum;
using log4net;
using Microsoft.Win32.SafeHandles;

namespace Cyverex.Agent.Backup.VHD
{
    /// <summary>
    /// One virtual disk file (VHD or VHDX) created through virtdisk.dll, optionally as a differencing
    /// disk over a parent; once attached, its disk, partition and volume are handled through the
    /// MSFT_Disk/MSFT_Partition/MSFT_Volume storage classes, found by the file's location.
    /// </summary>
    public class VirtualHardDisk : IDisposable
    {
        private static readonly Guid VendorMicrosoft = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B");

        private readonly ILog _logger;
        private readonly VirtualStorageDeviceType _deviceType;
        private SafeFileHandle? _handle;

        private VirtualHardDisk(VirtualStorageDeviceType deviceType, string filePath, SafeFileHandle handle, ILog logger)
        {
            _deviceType = deviceType;
            FilePath = filePath;
            _handle = handle;
            _logger = logger;
        }

        public string FilePath { get; }

        /// <summary>
        /// Creates the file: a differencing disk over parentPath when it is given (size 0 takes the
        /// parent's), else a new disk of size bytes; a dynamic disk grows as it is written.
        /// </summary>
        public static VirtualHardDisk CreateVirtualHardDisk(VirtualStorageDeviceType deviceType, string path, string? parentPath, ulong size, bool dynamic, ILog logger)
        {
            logger.Debug($"CreateVirtualDisk {deviceType} Path: {path} Parent: {parentPath} Size: {size}");
            var storageType = new VirtualStorageType { DeviceId = (uint)deviceType, VendorId = VendorMicrosoft };
            var parent = parentPath == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(parentPath);
            try
            {
                var parameters = new CreateVirtualDiskParameters
                {
                    Version = CreateVirtualDiskVersion.Version2,
                    UniqueId = Guid.NewGuid(),
                    MaximumSize = size,
                    ParentPath = parent,
                    ParentVirtualStorageType = parentPath == null ? default : storageType,
                };
                var result = NativeMethods.CreateVirtualDisk(ref storageType, path, VirtualDiskAccessMask.None, IntPtr.Zero,
                    dynamic ? CreateVirtualDiskFlags.None : CreateVirtualDiskFlags.FullPhysicalAllocation, 0, ref parameters, IntPtr.Zero, out var handle);
                ThrowOnError(result, nameof(NativeMethods.CreateVirtualDisk));
                return new VirtualHardDisk(deviceType, path, handle, logger);
            }
            finally
            {
                if (parent != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(parent);
                }
            }
        }

        /// <summary>
        /// Attaches the disk to this machine without a drive letter; it stays attached until Detach
        /// or until the handle is closed.
        /// </summary>
        public void Attach()
        {
            _logger.Debug($"AttachVirtualDisk {FilePath}");
            var parameters = new AttachVirtualDiskParameters { Version = AttachVirtualDiskVersion.Version1 };
            ThrowOnError(NativeMethods.AttachVirtualDisk(GetHandle(), IntPtr.Zero, AttachVirtualDiskFlags.NoDriveLetter, 0, ref parameters, IntPtr.Zero),
                nameof(NativeMethods.AttachVirtualDisk));
        }

        public void Detach()
        {
            if (_handle == null || _handle.IsInvalid || _handle.IsClosed)
            {
                return;
            }
            _logger.Debug($"DetachVirtualDisk {FilePath}");
            var result = NativeMethods.DetachVirtualDisk(_handle, DetachVirtualDiskFlag.None, 0);
            // a disk that is not attached any more is already detached
            if (result != (uint)VDiskError.ERROR_SUCCESS && result != (uint)VDiskError.ERROR_NOT_FOUND)
            {
                ThrowOnError(result, nameof(NativeMethods.DetachVirtualDisk));
            }
        }

        /// <summary>
        /// Compacts the (detached) file, reopened with metadata access as compacting requires.
        /// </summary>
        public void Compact()
        {
            _logger.Debug($"CompactVirtualDisk {FilePath}");
            var storageType = new VirtualStorageType { DeviceId = (uint)_deviceType, VendorId = VendorMicrosoft };
            var openParameters = new OpenVirtualDiskParameters { Version = OpenVirtualDiskVersion.Version1, RWDepth = 1 };
            ThrowOnError(NativeMethods.OpenVirtualDisk(ref storageType, FilePath, VirtualDiskAccessMask.MetaOperations, OpenVirtualDiskFlags.None, ref openParameters, out var handle),
                nameof(NativeMethods.OpenVirtualDisk));
            using (handle)
            {
                var parameters = new CompactVirtualDiskParameters { Version = CompactVirtualDiskVersion.Version1 };
                ThrowOnError(NativeMethods.CompactVirtualDisk(handle, CompactVirtualDiskFlags.None, ref parameters, IntPtr.Zero),
                    nameof(NativeMethods.CompactVirtualDisk));
            }
        }

        public bool BringOnline()
        {
            using var disk = new MsftDisk(FilePath);
            return disk.BringOnline();
        }

        public bool MakeWritable()
        {
            using var disk = new MsftDisk(FilePath);
            return disk.MakeWritable();
        }

        /// <summary>
        /// The volume path (\\?\Volume{...}\) of the disk's data partition.
        /// </summary>
        public string GetVolumePath()
        {
            using var disk = new MsftDisk(FilePath);
            var partition = GetDataPartition(disk);
            return partition.GetVolume().Path;
        }

        /// <summary>
        /// Initializes a new disk as GPT, creates one partition over the whole disk, formats its
        /// volume and returns the volume path.
        /// </summary>
        public string CreateVolume(string label, FileSystemType fileSystemType, bool compress)
        {
            using var disk = new MsftDisk(FilePath);
            disk.Initialize(DiskStyle.GPT);
            disk.CreatePartition();
            var volume = GetDataPartition(disk).GetVolume();
            volume.Format(fileSystemType, label, true, compress);
            return volume.Path;
        }

        public void SetAcccessPath(string accessPath)
        {
            Directory.CreateDirectory(accessPath);
            using var disk = new MsftDisk(FilePath);
            GetDataPartition(disk).AddAccessPath(accessPath);
        }

        public string[] GetAccessPath()
        {
            using var disk = new MsftDisk(FilePath);
            return GetDataPartition(disk).AccessPaths;
        }

        // the largest partition: GPT disks also hold a small reserved partition without a volume
        private static MsftPartition GetDataPartition(MsftDisk disk)
        {
            return disk.GetPartitions().OrderByDescending(p => p.Size).FirstOrDefault()
                ?? throw new InvalidOperationException("The virtual disk has no partition.");
        }

        private SafeFileHandle GetHandle()
        {
            if (_handle == null || _handle.IsClosed)
            {
                throw new ObjectDisposedException(nameof(VirtualHardDisk));
            }
            return _handle;
        }

        private static void ThrowOnError(uint result, string function)
        {
            if (result != (uint)VDiskError.ERROR_SUCCESS)
            {
                throw new Win32Exception(unchecked((int)result), $"{function} failed: {new Win32Exception(unchecked((int)result)).Message}");
            }
        }

        public void Dispose()
        {
            _handle?.Dispose();
            _handle = null;
            GC.SuppressFinalize(this);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualStorageType
        {
            public uint DeviceId;
            public Guid VendorId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CreateVirtualDiskParameters
        {
            public CreateVirtualDiskVersion Version;
            public Guid UniqueId;
            public ulong MaximumSize;
            public uint BlockSizeInBytes;
            public uint SectorSizeInBytes;
            public uint PhysicalSectorSizeInBytes;
            public IntPtr ParentPath;
            public IntPtr SourcePath;
            public OpenVirtualDiskFlags OpenFlags;
            public VirtualStorageType ParentVirtualStorageType;
            public VirtualStorageType SourceVirtualStorageType;
            public Guid ResiliencyGuid;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AttachVirtualDiskParameters
        {
            public AttachVirtualDiskVersion Version;
            public uint Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct OpenVirtualDiskParameters
        {
            public OpenVirtualDiskVersion Version;
            public uint RWDepth;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CompactVirtualDiskParameters
        {
            public CompactVirtualDiskVersion Version;
            public uint Reserved;
        }

        private static class NativeMethods
        {
            private const string VirtDisk = "virtdisk.dll";

            [DllImport(VirtDisk, CharSet = CharSet.Unicode)]
            public static extern uint CreateVirtualDisk(ref VirtualStorageType virtualStorageType, string path, VirtualDiskAccessMask virtualDiskAccessMask,
                IntPtr securityDescriptor, CreateVirtualDiskFlags flags, uint providerSpecificFlags, ref CreateVirtualDiskParameters parameters,
                IntPtr overlapped, out SafeFileHandle handle);

            [DllImport(VirtDisk, CharSet = CharSet.Unicode)]
            public static extern uint OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path, VirtualDiskAccessMask virtualDiskAccessMask,
                OpenVirtualDiskFlags flags, ref OpenVirtualDiskParameters parameters, out SafeFileHandle handle);

            [DllImport(VirtDisk)]
            public static extern uint AttachVirtualDisk(SafeFileHandle virtualDiskHandle, IntPtr securityDescriptor, AttachVirtualDiskFlags flags,
                uint providerSpecificFlags, ref AttachVirtualDiskParameters parameters, IntPtr overlapped);

            [DllImport(VirtDisk)]
            public static extern uint DetachVirtualDisk(SafeFileHandle virtualDiskHandle, DetachVirtualDiskFlag flags, uint providerSpecificFlags);

            [DllImport(VirtDisk)]
            public static extern uint CompactVirtualDisk(SafeFileHandle virtualDiskHandle, CompactVirtualDiskFlags flags,
                ref CompactVirtualDiskParameters parameters, IntPtr overlapped);
        }
    }
}
