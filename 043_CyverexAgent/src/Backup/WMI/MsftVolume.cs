using System.Management;
using Cyverex.Agent.Backup.WMIEnum;
using DriveType = Cyverex.Agent.Backup.WMIEnum.DriveType;
using static Cyverex.Agent.Backup.WMIError.WmiError;

namespace Cyverex.Agent.Backup.WMI;

/// <summary>
/// Represents an interface for managing volumes using Microsoft's Storage Management API.
/// </summary>
public class MsftVolume : WmiStorage
{
    /// <summary>
    /// Only ever set by the constructor. There is no lookup, so a null here stays null.
    /// </summary>
    private ManagementObject _volume;

    public MsftVolume(ManagementObject volume)
    {
        _volume = volume;
    }

    public ManagementObject Volume
    {
        get
        {
            if (_volume == null)
            {
                throw new ManagementException("Volume not found");
            }
            return _volume;
        }
    }

    /// <summary>
    /// Formats the volume.
    /// </summary>
    public uint Format(FileSystemType fileSystemType, string label, bool force, bool compress)
    {
        // Passes the repair-attribute flag only for ReFS. For other file systems null leaves the
        // provider's default.
        bool? repairAttributes = fileSystemType == FileSystemType.ReFS ? true : null;
        // Compression is sent only for NTFS, so a request to compress any other file system is
        // silently ignored.
        var compressArg = compress && fileSystemType == FileSystemType.NTFS;

        // Arguments are positional and follow the Format method signature. The fourth is false, so
        // the format is not a full one.
        var r = (uint)Volume.InvokeMethod("Format", new object[] { fileSystemType.ToString(), label, null, false, force, compressArg, null, repairAttributes, null, null });
        ThrowOnError(r);
        return r;
    }

    public char? DriveLetter => (char?)Volume["DriveLetter"];

    public string Path => (string)Volume["Path"];

    /// <summary>
    /// Gets the health status of the volume.
    /// </summary>
    public HealthStatus HealthStatus => (HealthStatus)Volume["HealthStatus"];

    /// <summary>
    /// Gets the File System used by the volume.
    /// </summary>
    public string FileSystem => (string)Volume["FileSystem"];

    /// <summary>
    /// Gets the label of the file system on the volume.
    /// </summary>
    public string FileSystemLabel => (string)Volume["FileSystemLabel"];

    /// <summary>
    /// Gets the File System Type used by the volume.
    /// </summary>
    public FileSystemType FileSystemType => (FileSystemType)Volume["FileSystemType"];

    /// <summary>
    /// Gets the size in bytes of the volume.
    /// </summary>
    public ulong Size => (ulong)Volume["Size"];

    /// <summary>
    /// Gets the size in bytes of the remaining free capacity on the volume.
    /// </summary>
    public ulong SizeRemaining => (ulong)Volume["SizeRemaining"];

    /// <summary>
    /// Gets the DriveType of the volume.
    /// </summary>
    public DriveType DriveType => (DriveType)(uint)Volume["DriveType"];

    /// <summary>
    /// Gets the data storage deduplication mode of the volume.
    /// </summary>
    public uint DedupMode => (uint)Volume["DedupMode"];

    /// <summary>
    /// Gets whether the integrity of file content is enabled for the volume.
    /// </summary>
    /// <returns>The integrity state</returns>
    public bool GetFileIntegrity()
    {
        // A new file-integrity object is created for each call and disposed when it ends.
        using var fileIntegrity = new MsftFileIntegrity();
        (var enabled, _) = fileIntegrity.Get(Path);
        return enabled;
    }

    /// <summary>
    /// Sets the integrity of file content for the volume.
    /// </summary>
    /// <param name="enable">Enables the file integrity feature for the volume. This is a mandatory parameter.</param>
    /// <param name="enforce">This parameter indicates to fail operations on corrupted content.</param>
    public void SetFileIntegrity(bool enable, bool enforce)
    {
        using var fileIntegrity = new MsftFileIntegrity();
        // Same as GetFileIntegrity: the setting applies to the volume path, not to any single
        // file.
        fileIntegrity.Set(Path, enable, enforce);
    }

    protected override void Dispose(bool disposing)
    {
        // A later use of Volume throws "Volume not found".
        _volume?.Dispose();
        _volume = null;
    }
}
