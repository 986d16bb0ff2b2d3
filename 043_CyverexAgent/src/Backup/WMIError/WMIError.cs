/*
 * Turns the numeric return codes of storage WMI and CIM methods into messages and
 * ManagementException objects. GetError looks a code up in a fixed table and falls back to a
 * generic "WMI ErrorCode n" text for codes not in it. GetException wraps that message without
 * throwing, and ThrowOnError throws it for any code other than Ok. Callers that must tolerate
 * certain nonzero codes compare against the public constants before calling GetException, as both
 * Initialize methods do with AlreadyInitialized. Both the ManagementObject and the CimInstance
 * wrappers use this class, so method failures in either one surface as ManagementException.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Cyverex.Agent.Backup.WMIError;

public static class WmiError
{
    /// <summary>
    /// The collection initializer calls Add, so a repeated key would throw during type
    /// initialization and make every WmiError member unusable. The const fields declared below can
    /// be used as keys here because they are compile-time constants, whatever order they are
    /// declared in.
    /// </summary>
    private static Dictionary<uint, string> _errors = new Dictionary<uint, string>
    {
        { Ok, "Success" },
        { 1, "Not Supported" },
        { 2, "Unspecified Error" },
        { 3, "Timeout" },
        { 4, "Failed" },
        { 5, "Invalid Parameter" },
        { 6, "Disk is in use" },
        { 7, "This command is not supported on x86 running in x64 environment." },
        { 8, "Object Not Found" },
        { 4096, "Method Parameters Checked - Job Started" },
        { 4097, "Size not supported" },
        { 4098, "Timeout not supported" },
        { 4099, "The device is busy" },
        { 40000, "Not enough available capacity" },
        { 40001, "Access denied" },
        { 40002, "There are not enough resources to complete the operation." },
        { 40003, "Cache out of date" },
        { 40004, "An unexpected I/O error has occured" },
        { 40005, "You must specify a size by using either the Size or the UseMaximumSize parameter.You can specify only one of these parameters at a time." },
        { 40006, "The object or object type requested does not exist in cache." },
        { 40007, "The request failed due to a fatal device hardware error." },
        { 40018, "The specified object is managed by the Microsoft Failover Clustering component. The disk must be in cluster maintenance mode and the cluster resource status must be online to perform this operation." },
        { 41000, "The disk has not been initialized." },
        { AlreadyInitialized, "The disk has already been initialized." },
        { 41002, "The disk is read only." },
        { AlreadyOffline, "The disk is offline." },
        { 41004, "The disk's partition limit has been reached." },
        { 41005, "The specified partition alignment is not valid. It must be a multiple of the disk's sector size." },
        { 41006, "A parameter is not valid for this type of partition." },
        { 41007, "Cannot clear with OEM partitions present. To clear OEM partitions, use the RemoveOEM flag." },
        { 41008, "Cannot clear with data partitions present. To clear data partitions, use the RemoveData flag." },
        { 41009, "Operation not supported on a critical disk." },
        { 41010, "The specified partition type is not valid." },
        { 41011, "Only the first 2 TB are usable on MBR disks." },
        { 41012, "The specified offset is not valid." },
        { 41013, "Cannot convert the style of a disk with data or other known partitions on it." },
        { 41014, "The disk is not large enough to support a GPT partition style." },
        { 42000, "The partition was deleted, although its access paths were not." },
        { 42001, "The extended partition still contains other partitions." },
        { 42002, "The requested access path is already in use." },
        { 42004, "Cannot assign access paths to hidden partitions." },
        { 42005, "Cannot remove a volume GUID path." },
        { 42006, "Cannot remove the drive letter of a boot or paging file partition." },
        { 42007, "The access path is not valid." },
        { 42008, "Cannot shrink a partition containing a volume with errors." },
        { 42009, "Cannot resize a partition containing an unknown file system." },
        { 42010, "The operation is not allowed on a system or critical partition." },
        { 42011, "This operation is only supported on data partitions." },
        { 42012, "Cannot assign multiple drive letters to a partition." },
        { 42013, "Cannot assign drive letter to this type of partition." },
        { 43000, "The specified cluster size is invalid" },
        { 43001, "The specified file system is not supported" },
        { 43002, "The volume cannot be quick formatted" },
        { 43003, "The number of clusters exceeds 32 bits" },
        { 43004, "The specified UDF version is not supported" },
        { 43005, "The cluster size must be a multiple of the disk's physical sector size" },
        { 43006, "Cannot perform the requested operation when the drive is read only" },
        { 43007, "The repair failed" },
        { 43008, "The scan failed" },
        { 43009, "A snapshot error occured while scanning this drive. You can try again, but if this problem persists, run an offline scan and fix." },
        { 43010, "A scan is already running on this drive. Chkdsk can not run more than one scan on a drive at a time." },
        { 43011, "A snapshot error occured while scanning this drive. You can try again, but if this problem persists, run an offline scan and fix." },
        { 43012, "A snapshot error occured while scanning this drive. Run an offline scan and fix." },
        { 43013, "Cannot open drive for direct access" },
        { 43014, "Cannot determine the file system of the drive" },
        { 43015, "This setting may not be changed due to the group policy setting" },
        { 43016, "This setting may not be changed due to the global registry setting" },
    };

    /// <summary>
    /// Ok is the only code ThrowOnError lets through. Initialize and CreatePartition also return it
    /// to their callers on success.
    /// </summary>
    public const uint Ok = 0x0;
    // Disk API

    public const uint AlreadyInitialized = 41001;
    /// <summary>
    /// This is public so callers can test for 41003 before throwing. Within this class it only
    /// labels its table entry.
    /// </summary>
    public const uint AlreadyOffline = 41003;

    /// <summary>
    /// Examples: GetError(41002) returns "The disk is read only.", while GetError(40010), which
    /// falls in a gap of the table, returns "WMI ErrorCode 40010".
    /// </summary>
    public static string GetError(uint err)
    {
        if (!_errors.TryGetValue(err, out var message))
        {
            return $"WMI ErrorCode {err}";
        }
        return message;
    }

    /// <summary>
    /// This builds the exception and returns it without throwing, so the throw happens at the
    /// caller. Even the CIM-based MsftDisk gets ManagementException from here for method failures,
    /// while its disk lookup failures are CimException.
    /// </summary>
    public static Exception GetException(uint err)
    {
        return new ManagementException(GetError(err));
    }

    /// <summary>
    /// For example, ThrowOnError(0) returns normally, but ThrowOnError(41001) throws "The disk has
    /// already been initialized.", so callers that accept a specific code must check for it before
    /// calling this.
    /// </summary>
    public static void ThrowOnError(uint err)
    {
        if (err != Ok)
        {
            throw GetException(err);
        }
    }
}
