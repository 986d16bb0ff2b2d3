using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Cyverex.Agent.Backup.WMIEnum;
using Cyverex.Agent.Backup.WMIError;

namespace Cyverex.Agent.Backup.WMI;

/// <summary>
/// Represents an interface for managing disks using Microsoft's Storage Management API.
/// </summary>
public class MsftDisk : WmiStorage
{
    /// <summary>
    /// Exactly one selector is set. The constructor leaves the other at its default, either null or
    /// -1.
    /// </summary>
    private readonly string? _vhdPath;
    private ManagementObject _disk;
    private readonly int _diskNumber = -1;

    public MsftDisk(int number)
    {
        _diskNumber = number;
    }

    public MsftDisk(string path)
    {
        _vhdPath = path;
    }

    public ManagementObject Disk
    {
        get
        {
            // The lookup is cached only after it succeeds. If no disk is found, the query runs
            // again on the next access.
            if (_disk == null)
            {
                // -1 marks that no number was given. Passing -1 to the number constructor makes
                // every lookup fail.
                if (_diskNumber != -1)
                {
                    _disk = QueryWmi($@"SELECT * FROM MSFT_Disk WHERE Number = {_diskNumber}").FirstOrDefault();
                }

                if (_vhdPath != null)
                {
                    // Limits the search to virtual disks by bus type and then compares Location
                    // with the file path, ignoring case. The first match wins.
                    _disk = QueryWmi($@"SELECT * FROM MSFT_Disk WHERE BusType = 15")
                        .Where(d => d["Location"] is string location && location.Equals(_vhdPath, StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault();
                }
            }

            if (_disk == null)
            {
                // For a lookup by path this message reports disk number -1, because the path is
                // not included.
                throw new ManagementException($"Disk Number {_diskNumber} is not found");
            }
            return _disk;
        }
    }

    public string Location => Disk["Location"] as string;

    /// <summary>
    /// Initializes the disk for use with a partition style.
    /// </summary>
    /// <param name="diskStyle">The disk style specifying the partition scheme to use.</param>
    /// <returns>The result of the initialization operation.</returns>
    public uint Initialize(DiskStyle diskStyle)
    {
        // The partition style enum is passed boxed as it is. The provider converts it.
        var result = (uint)Disk.InvokeMethod("Initialize", new object[] { diskStyle });
        if (result == WmiError.Ok || result == WmiError.AlreadyInitialized)
        {
            return result;
        }
        throw WmiError.GetException(result);
    }

    /// <summary>
    /// Creates a new partition on the disk.
    /// </summary>
    /// <returns>The operation result</returns>
    public uint CreatePartition()
    {
        // A null size together with true asks for the largest available partition. Any non-zero
        // result throws, so callers only ever see 0.
        var result = (uint)Disk.InvokeMethod("CreatePartition", new object[] { null, true });
        if (result == WmiError.Ok)
        {
            return result;
        }
        throw WmiError.GetException(result);
    }

    /// <summary>
    /// Enumerates the partitions on the disk.
    /// </summary>
    /// <returns>The collection of partitions</returns>
    public IEnumerable<MsftPartition> GetPartitions()
    {
        var diskPath = Disk.Path;
        // The disk path is placed inside braces to form the associators query. The
        // MSFT_DiskToPartition association limits the results to this disk.
        var partitions = QueryWmi($"ASSOCIATORS OF {{{diskPath}}} WHERE ResultClass=MSFT_Partition AssocClass=MSFT_DiskToPartition");

        foreach (var partition in partitions)
        {
            // Lazy iteration means the query runs only when the caller starts enumerating. Each
            // wrapped partition is then owned by the caller, who disposes it.
            yield return new MsftPartition(partition);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (_disk != null)
        {
            // Setting the field to null after disposing makes a later access to Disk run the query
            // again instead of using a disposed object.
            _disk.Dispose();
            _disk = null;
        }
    }
}
