/*
 * Wraps one MSFT_Disk CIM instance, found either by disk number or by the location of a virtual
 * disk, and invokes storage methods on it through the session from WmiNsStorageBase. The Disk
 * property resolves and caches the instance on first use, and every member reads it, so a missing
 * disk surfaces as a CimException at the first call rather than at construction. Nonzero method
 * return codes become exceptions through WmiError, except that Initialize also accepts "already
 * initialized". GetPartitions follows the MSFT_DiskToPartition association, and Dispose releases
 * the cached instance and closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Agent.Backup.WMIEnum;
using Cyverex.Agent.Backup.WMIError;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Generic;

namespace Cyverex.Agent.Backup.WMI2;


/// <summary>
/// Represents an interface for managing disks using Microsoft's Storage Management API.
/// </summary>
public class MsftDisk : WmiNsStorageBase
{
    /// <summary>
    /// Set only by the path constructor. It is compared, ignoring case, against the Location of
    /// disks whose BusType is 15.
    /// </summary>
    private readonly string? _vhdPath;
    private CimInstance _disk;
    /// <summary>
    /// -1 means no number was given, and in that case Disk skips the number query.
    /// </summary>
    private readonly int _diskNumber = -1;


    public MsftDisk(int number)
    {
        _diskNumber = number;
    }

    public MsftDisk(string path)
    {
        _vhdPath = path;
    }

    public CimInstance Disk
    {
        get
        {
            // Queries run only while nothing is cached. Once a disk is found, the same instance is
            // reused until Dispose.
            if (_disk == null)
            {
                if (_diskNumber != -1)
                {
                    _disk = QueryWmi($@"SELECT * FROM MSFT_Disk WHERE Number = {_diskNumber}").FirstOrDefault();
                }

                // Each constructor sets just one selector, so only one of these two queries runs.
                if (_vhdPath != null)
                {
                    // The filtering happens on the client side: all disks with BusType 15 are
                    // fetched, and the first one whose Location is a string equal to the path,
                    // ignoring case, is kept.
                    _disk = QueryWmi($@"SELECT * FROM MSFT_Disk WHERE BusType = 15")
                        .Where(d => d.CimInstanceProperties["Location"].Value is string location && location.Equals(_vhdPath, StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault();
                }
            }

            // A failed lookup is not cached, so every later access repeats the query and throws
            // again. The message names the path when one was given, and otherwise the number.
            if (_disk == null)
            {
                if (_vhdPath != null)
                {
                    throw new CimException("Disk Path " + _vhdPath + " is not found");
                }
                throw new CimException($"Disk Number {_diskNumber} is not found");
            }
            return _disk;
        }
    }

    public string Location => Disk.CimInstanceProperties["Location"].Value as string;
    public string ObjectId => (string)Disk.CimInstanceProperties["ObjectId"].Value;

    /// <summary>
    /// Initializes the disk for use with a partition style.
    /// </summary>
    /// <param name="diskStyle">The disk style specifying the partition scheme to use.</param>
    /// <returns>The result of the initialization operation.</returns>
    public uint Initialize(DiskStyle diskStyle)
    {
        // The parameter type is given explicitly as UInt16, and the numeric value of diskStyle is
        // what gets sent.
        var inParams = new CimMethodParametersCollection
        {
            CimMethodParameter.Create(
                "PartitionStyle",
                diskStyle,
                CimType.UInt16,
                CimFlags.In)
        };
        var result = (uint)Session.InvokeMethod(Disk, "Initialize", inParams).ReturnValue.Value;
        // 41001 counts as success, so calling Initialize on a disk that is already prepared
        // returns 41001 instead of throwing.
        if (result == WmiError.Ok || result == WmiError.AlreadyInitialized)
        {
            return result;
        }
        throw WmiError.GetException(result);
    }

    /// <summary>
    /// Brings the disk online.
    /// </summary>
    /// <returns>true if the operation succeeds; otherwise, false</returns>
    public bool BringOnline()
    {
        // A null parameter collection sends no arguments. Any nonzero code throws, so a normal
        // return is always true.
        var result = (uint)Session.InvokeMethod(Disk, "Online", null).ReturnValue.Value;
        if (result != WmiError.Ok)
        {
            throw WmiError.GetException(result);
        }
        return result == WmiError.Ok;
    }

    /// <summary>
    /// Takes the disk offline.
    /// </summary>
    /// <returns>true if the operation succeeds; otherwise, false</returns>
    public bool TakeOffline()
    {
        // Only Ok passes. 41003 (already offline) is not tolerated here, so taking an offline disk
        // offline throws.
        var result = (uint)Session.InvokeMethod(Disk, "Offline", null).ReturnValue.Value;
        if (result != WmiError.Ok)
        {
            throw WmiError.GetException(result);
        }
        return result == WmiError.Ok;
    }

    /// <summary>
    /// Sets the disk to be writable.
    /// </summary>
    /// <returns>true if the operation succeeds; otherwise, false</returns>
    public bool MakeWritable()
    {
        // Only IsReadOnly is sent to SetAttributes, with the value false, which clears the
        // read-only flag.
        var inParams = new CimMethodParametersCollection
        {
            CimMethodParameter.Create(
                 "IsReadOnly",
                 false,
                 CimType.Boolean,
                 CimFlags.In)
        };
        var result = (uint)Session.InvokeMethod(Disk, "SetAttributes", inParams).ReturnValue.Value;
        if (result != WmiError.Ok)
        {
            throw WmiError.GetException(result);
        }
        return result == WmiError.Ok;
    }

    /// <summary>
    /// Creates a new partition on the disk.
    /// </summary>
    /// <returns>The operation result</returns>
    public uint CreatePartition()
    {
        // UseMaximumSize has no explicit CimType, so its type is inferred from the bool. No Size
        // is sent, because giving both size options results in code 40005.
        var inParams = new CimMethodParametersCollection
        {
            CimMethodParameter.Create(
                "UseMaximumSize",
                true,
                CimFlags.In)
        };
        var result = (uint)Session.InvokeMethod(Disk, "CreatePartition", inParams).ReturnValue.Value;
        if (result == WmiError.Ok)
        {
            return result;
        }
        throw WmiError.GetException(result);
    }

    // #relpath
    public string __RELPATH => $"MSFT_Disk.ObjectId=\"{ObjectId.EscapePath()}\"";

    public IEnumerable<MsftPartition> GetPartitions()
    {
        // Uses the session's association enumeration instead of an ASSOCIATORS query, with Disk as
        // the source role and Partition as the result role. Each partition is wrapped lazily as
        // the caller iterates.
        var partitions = Session.EnumerateAssociatedInstances(Namespace, Disk, "MSFT_DiskToPartition", "MSFT_Partition", "Disk", "Partition");
        foreach (var partition in partitions)
        {
            yield return new MsftPartition(partition);
        }
    }

    /// <summary>
    /// Drops the cached disk instance first, then closes the session supplied by the base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _disk?.Dispose();
        _disk = null;

        CloseSession();
    }
}
