namespace Cyverex.Agent.Backup.VHD;

using System;

/// <summary>
/// Values are bit flags and combine with OR, except NoLocalHost as noted below.
/// </summary>
[Flags]
public enum AttachVirtualDiskFlags
{
    /// <summary>
    /// Zero attaches read-write with drive paths assigned.
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Specifies that the virtual disk is to be opened in read only mode. 
    /// </summary>
    ReadOnly = 1,

    /// <summary>
    /// Specifies that no drive paths or volume GUID paths are to be assigned to the volumes on the virtual disk. 
    /// If the virtual disk already has drive paths or volume GUID paths assigned to its volumes, and this flag is passed, those drive paths and volume GUID paths are removed. 
    /// Note: The no driver letter flag is only supported on Windows 7 and later. 
    /// </summary>
    NoDriveLetter = 2,
    
    /// <summary>
    /// Specifies that the virtual disk is to be surfaced when no process has an open handle to the virtual disk. 
    /// The virtual disk is automatically detached when the system restarts.
    /// 
    /// Note: This flag is available Windows 8.1 and later. 
    /// </summary>
    PermanentLifetime = 4,

    /// <summary>
    /// Indicates that, even if the virtual disk contains a valid signature and partition layout, the disk should not be made visible on the local host (i.e. a drive should not be created for the disk,
    /// so FormatEx command may not work) 
    /// even if the disk contains an OS. Typically, Windows Server will attempt to create a drive for any disk that contains a partition or volume. This flag expresses the intent that no volumes should show up on the host, 
    /// irrespective of the disk layout or contents. 
    /// This is relevant as this API surfaces certain disks by default and clients who intend to perform only a backup of the VHD may not want drives enumerated in the guest.
    ///
    /// Note: NoLocalHost could not be combined with other flags  
    /// </summary>
    NoLocalHost = 8
}
