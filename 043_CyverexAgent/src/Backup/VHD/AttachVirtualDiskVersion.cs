namespace Cyverex.Agent.Backup.VHD;

/// <summary>
/// Specifies the version for AttachVirtualDisk and related functions.
/// </summary>
public enum AttachVirtualDiskVersion
{

    /// <summary>
    /// Unspecified version.
    /// </summary>
    VersionUnspecified = 0,

    /// <summary>
    /// This version supports only the input flags
    /// AttachVirtualDiskFlags.ReadOnly,
    /// AttachVirtualDiskFlags.NoDriveLetter,
    /// AttachVirtualDiskFlags.PermanentLifetime.
    /// It requires valid security descriptor with read/write to the virtual disk file. 
    /// </summary>
    Version1 = 1,


    /// <summary>
    /// This version requires NO valid security descriptors to AttachVirtualDisk.
    /// If path is NULL, then virtual disk needs to be detached via Path. 
    /// </summary>
    Version2 = 2,

}
