using System;
using System.Linq;
using System.Management;
using Cyverex.Agent.Backup.WMIEnum;
using static Cyverex.Agent.Backup.WMIError.WmiError;

namespace Cyverex.Agent.Backup.WMI;

/// <summary>
/// Represents an interface for managing partitions using Microsoft's Storage Management API.
/// </summary>
public class MsftPartition : WmiStorage
{
    // Instance
    private ManagementObject _partition;

    // Selector
    private uint _diskNumber = 0;
    /// <summary>
    /// Both selectors default to 0 and are used only when no instance was passed to the
    /// constructor.
    /// </summary>
    private uint _partitionNumber = 0;

    /// <summary>
    /// Takes ownership of the instance and disposes it in Dispose.
    /// </summary>
    public MsftPartition(ManagementObject partition)
    {
        _partition = partition;
    }

    public MsftPartition(uint diskNumber, uint partitionNumber)
    {
        _diskNumber = diskNumber;
        _partitionNumber = partitionNumber;
    }

    public MsftVolume GetVolume()
    {
        var partitionPath = Partition.Path;

        // Only the first associated volume is used. A partition with no volume throws instead of
        // returning null.
        var volume = QueryWmi($"ASSOCIATORS OF {{{partitionPath}}} WHERE ResultClass=MSFT_Volume AssocClass=MSFT_PartitionToVolume").FirstOrDefault();
        if (volume == null)
        {
            throw new ManagementException("Volume not found");
        }

        return new MsftVolume(volume);
    }

    /// <summary>
    /// Adds an access path to a partition.
    /// </summary>
    /// <param name="path">The path.</param>
    public void AddAccessPath(string path)
    {
        // Trailing backslashes are removed on both sides, so "X:\" and "X:" count as the same path
        // and the existing-path check matches them.
        var accessPaths = AccessPaths?.Select(d => d.TrimEnd('\\')).ToArray();
        // The call returns without doing anything if the path is already present, because adding
        // it again would make the provider report a path-in-use error.
        if (accessPaths != null && accessPaths.Contains(path.TrimEnd('\\'), StringComparer.InvariantCultureIgnoreCase))
        {
            return;
        }

        // The second argument is null, so only the explicit path is added and no drive letter is
        // assigned automatically.
        ThrowOnError((uint)Partition.InvokeMethod("AddAccessPath", new object[] { path, null }));
    }

    public ManagementObject Partition
    {
        get
        {
            if (_partition == null)
            {
                // As with the disk, the result is cached only when found, so a failed lookup is
                // repeated on the next access.
                _partition = QueryWmi($"SELECT * FROM MSFT_Partition WHERE DiskNumber = {_diskNumber} AND PartitionNumber = {_partitionNumber}").FirstOrDefault();
            }

            if (_partition == null)
            {
                throw new ManagementException($"Partition Number {_partitionNumber} not found on Disk Number {_diskNumber}");
            }
            return _partition;
        }
    }

    /// <summary>
    /// Gets the disk number of the partition.
    /// </summary>
    public uint DiskNumber => (uint)Partition["DiskNumber"];

    /// <summary>
    /// Gets the partition number of the partition.
    /// </summary>
    public uint PartitionNumber => (uint)Partition["PartitionNumber"];

    /// <summary>
    /// Gets the drive letter of the partition.
    /// </summary>
    public char DriveLetter => (char)Partition["DriveLetter"];

    /// <summary>
    /// Gets the OperationalStatus property of the partition.
    /// </summary>
    public OperationStatus OperationalStatus => (OperationStatus)Partition["OperationalStatus"];

    /// <summary>
    /// Gets the TransitionState property of the partition.
    /// </summary>
    public TransitionState TransitionState => (TransitionState)Partition["TransitionState"];

    /// <summary>
    /// Gets the size in bytes of the partition.
    /// </summary>
    public ulong Size => (ulong)Partition["Size"];

    /// <summary>
    /// Gets the MBR Type of the partition.
    /// </summary>
    public MbrType MbrType => (MbrType)Partition["MbrType"];

    /// <summary>
    /// Gets the GPT type of the partition.
    /// </summary>
    public string GptType => (string)Partition["GptType"];

    /// <summary>
    /// Gets the GUID of the partition.
    /// </summary>
    public string Guid => (string)Partition["Guid"];

    /// <summary>
    /// Gets all access paths that are assigned to the partition.
    /// </summary>
    public string[] AccessPaths => (string[])Partition["AccessPaths"];

    /// <summary>
    /// Gets whether the partition is read/write or read-only.
    /// </summary>
    public bool IsReadOnly => (bool)Partition["IsReadOnly"];

    /// <summary>
    /// Gets whether the partition is online or offline.
    /// </summary>
    public bool IsOffline => (bool)Partition["IsOffline"];

    /// <summary>
    /// Gets whether the partition is a system partition.
    /// </summary>
    public bool IsSystem => (bool)Partition["IsSystem"];

    /// <summary>
    /// Gets whether the partition is a boot partition.
    /// </summary>
    public bool IsBoot => (bool)Partition["IsBoot"];

    /// <summary>
    /// Gets whether the partition is an active partition.
    /// </summary>
    public bool IsActive => (bool)Partition["IsActive"];

    /// <summary>
    /// Gets whether the partition is a hidden partition.
    /// </summary>
    public bool IsHidden => (bool)Partition["IsHidden"];

    /// <summary>
    /// Gets whether the partition is a shadow copy.
    /// </summary>
    public bool IsShadowCopy => (bool)Partition["IsShadowCopy"];

    /// <summary>
    /// Gets whether the partition has a drive letter.
    /// </summary>
    public bool NoDefaultDriveLetter => (bool)Partition["NoDefaultDriveLetter"];

    /// <summary>
    /// The wrapped instance is released whether it came from a query or from the constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_partition != null)
        {
            _partition.Dispose();
            _partition = null;
        }
    }
}
