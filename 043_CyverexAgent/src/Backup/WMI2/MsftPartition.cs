using System;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Cyverex.Agent.Backup.WMIEnum;
using Cyverex.Agent.Backup.WMIError;

namespace Cyverex.Agent.Backup.WMI2
{
    /// <summary>
    /// MSFT_Partition WMI class binding
    /// </summary>
    public class MsftPartition : WmiNsStorageBase
    {
        /// <summary>
        /// Null until first resolved by Partition, or set directly by the instance constructor;
        /// once set, the disk and partition numbers are no longer used.
        /// </summary>
        private CimInstance _partition;
        private uint _diskNumber;
        private uint _partitionNumber;

        /// <summary>
        /// Constructor wrapping an existing instance
        /// </summary>
        /// <param name="partition">Instance to wrap</param>
        public MsftPartition(CimInstance partition)
        {
            _partition = partition;
        }

        /// <summary>
        /// Constructor wrapping an existing instance by Disk and Partition Numbers
        /// </summary>
        /// <param name="diskNumber">Physical Disk Number</param>
        /// <param name="partitionNumber">Partition Number</param>
        public MsftPartition(uint diskNumber, uint partitionNumber)
        {
            // Stored only for the lazy lookup in Partition; they are not checked here, so an
            // unknown pair fails on first property access.
            _diskNumber = diskNumber;
            _partitionNumber = partitionNumber;
        }

        /// <summary>
        /// Get the volume associated with this partition
        /// </summary>
        public MsftVolume GetVolume()
        {
            // Looks up the single MSFT_Volume linked to this partition through the
            // MSFT_PartitionToVolume association; a partition with no volume, such as an
            // unformatted one, throws instead of returning null.
            var instance = Session
                .EnumerateAssociatedInstances(WmiNsStorageBase.Namespace, Partition, "MSFT_PartitionToVolume", "MSFT_Volume", "Partition", "Volume")
                .FirstOrDefault();
            if (instance == null)
            {
                throw new CimException("Volume not found");
            }
            return new MsftVolume(instance);
        }

        /// <summary>
        /// Assign the partition an access path
        /// </summary>
        public void AddAccessPath(string path)
        {
            // Existing paths are compared with trailing backslashes removed and case ignored, so
            // "C:\Mount\" and "c:\mount" count as the same path and the method returns without
            // invoking WMI.
            var names = this.AccessPaths?
                .Select(d => d.TrimEnd('\\'))
                .ToArray();
            // AccessPaths can be null when the partition has no paths, which leaves names null;
            // that case falls through and adds the path.
            if (names != null && names.Contains(path.TrimEnd('\\'), System.StringComparer.InvariantCultureIgnoreCase))
            {
                return; // Access Path already set.
            }

            var parameters = new CimMethodParametersCollection
            {
                CimMethodParameter.Create("AccessPath", path, CimType.String, CimFlags.In)
            };
            // A nonzero ReturnValue from the storage provider becomes an exception, so a caller
            // never sees a silent failure here.
            WmiError.ThrowOnError((uint)Session.InvokeMethod(Partition, "AddAccessPath", parameters).ReturnValue.Value);
        }

        /// <summary>
        /// Instance representation of the WMI Partition
        /// </summary>
        public CimInstance Partition
        {
            get
            {
                // The instance is resolved once on first use and kept; a wrapper built from disk
                // and partition numbers queries WMI only on the first property read, not in the
                // constructor.
                _partition = _partition ?? QueryWmi($"SELECT * FROM MSFT_Partition WHERE DiskNumber = {_diskNumber} AND PartitionNumber = {_partitionNumber}").FirstOrDefault();
                if (_partition == null)
                {
                    // The instance is cached only when the query succeeds, so after this exception
                    // the next access runs the query again.
                    throw new CimException($"Partition Number {_partitionNumber} not found on Disk Number {_diskNumber}");
                }
                return _partition;
            }
        }

        /// <summary>
        /// OS Assigned Disk ID
        /// </summary>
        public string ObjectId => (string)Partition.CimInstanceProperties["ObjectId"].Value;

        /// <summary>
        /// Disk ID (uniq)
        /// </summary>
        public string DiskId => (string)Partition.CimInstanceProperties["DiskId"].Value;

        /// <summary>
        /// Disk number
        /// </summary>
        public uint DiskNumber => (uint)Partition.CimInstanceProperties["DiskNumber"].Value;

        /// <summary>
        /// Partition number
        /// </summary>
        public uint PartitionNumber => (uint)Partition.CimInstanceProperties["PartitionNumber"].Value;

        /// <summary>
        /// Drive letter
        /// </summary>
        public char DriveLetter => (char)Partition.CimInstanceProperties["DriveLetter"].Value;

        /// <summary>
        /// Access paths
        /// </summary>
        public string[] AccessPaths => (string[])Partition.CimInstanceProperties["AccessPaths"].Value;

        /// <summary>
        /// Operational Status
        /// </summary>
        public OperationStatus OperationalStatus => (OperationStatus)Partition.CimInstanceProperties["OperationalStatus"].Value;

        /// <summary>
        /// Transition State
        /// </summary>
        public TransitionState TransitionState => (TransitionState)Partition.CimInstanceProperties["TransitionState"].Value;

        /// <summary>
        /// Partition Size
        /// </summary>
        public ulong Size => (ulong)Partition.CimInstanceProperties["Size"].Value;

        /// <summary>
        /// Master Boot Record Type
        /// </summary>
        public MbrType MbrType => (MbrType)Partition.CimInstanceProperties["MbrType"].Value;

        /// <summary>
        /// GPT PartitionType
        /// </summary>
        public string GptType => (string)(Partition.CimInstanceProperties["GptType"].Value);

        /// <summary>
        /// Partition ID (frequently used as the GUID)
        /// </summary>
        public string Guid => (string)Partition.CimInstanceProperties["Guid"].Value;

        /// <summary>
        /// Flag indicating Read-Only
        /// </summary>
        public bool IsReadOnly => (bool)Partition.CimInstanceProperties["IsReadOnly"].Value;

        /// <summary>
        /// Flag indicating Offline
        /// </summary>
        public bool IsOffline => (bool)Partition.CimInstanceProperties["IsOffline"].Value;

        /// <summary>
        /// Flag indicating System partition
        /// </summary>
        public bool IsSystem => (bool)Partition.CimInstanceProperties["IsSystem"].Value;

        /// <summary>
        /// Flag indicating Boot partition
        /// </summary>
        public bool IsBoot => (bool)Partition.CimInstanceProperties["IsBoot"].Value;

        /// <summary>
        /// Flag indicating Active (bootable) partition
        /// </summary>
        public bool IsActive => (bool)Partition.CimInstanceProperties["IsActive"].Value;

        /// <summary>
        /// Flag indicating Hidden partition
        /// </summary>
        public bool IsHidden => (bool)Partition.CimInstanceProperties["IsHidden"].Value;

        /// <summary>
        /// Flag indicating the Shadow Copy partition
        /// </summary>
        public bool IsShadowCopy => (bool)Partition.CimInstanceProperties["IsShadowCopy"].Value;

        /// <summary>
        /// Flag indicating that if this partition is accessed as a Windows File System, the system will not assign a drive letter.
        /// </summary>
        public bool NoDefaultDriveLetter => (bool)Partition.CimInstanceProperties["NoDefaultDriveLetter"].Value;

        /// <summary>
        /// Partition offset within the physical disk
        /// </summary>
        public ulong Offset => (ulong)Partition.CimInstanceProperties["Offset"].Value;

        /// <summary>
        /// Dispose the object
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the cached instance before the session that produced it; a later property
            // access would query again on a fresh session.
            this._partition?.Dispose();
            this._partition = null;
            CloseSession();
        }
    }
}
