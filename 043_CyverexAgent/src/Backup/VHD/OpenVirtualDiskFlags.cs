namespace Cyverex.Agent.Backup.VHD;

using System;

/// <summary>
/// Bit flags; combine with OR.
/// </summary>
[Flags]
public enum OpenVirtualDiskFlags
{
    None = 0,
    
    /// <summary>
    /// Opens and parses a virtual hard disk (VHD) without opening parent virtual disks.
    /// If you use the NoParents flag with virtual hard disk version 2 (VHDX) files, the GetInformation function can return undetermined data for the ParentCorrelationId, 
    /// ParentLocationAbsolute, and ParentLocationRelative members of the GET_VIRTUAL_DISK_INFO structure.
    /// </summary>
    NoParents = 1,
    
    /// <summary>
    /// Returns a handle to a virtual disk file that is a blank file.
    /// </summary>
    BlankFile = 2,

    /// <summary>
    /// Opens a virtual disk without opening the underlying, or backing storage. The virtual disk object handle returned
    /// can be subsequently used to create a new underlying storage file with a fully copied data set or to take a snapshot of the current underlying file. 
    /// 
    /// To take a snapshot of the file, call TakeSnapshotVhdSet with the virtual disk object handle. 
    /// If this handle was opened without BootDrive flag and without BlankFile flag, TakeSnapshotVhdSet takes a snapshot of the current underlying file, 
    /// which is then converted into a VHD Set file. The file is then marked as read-only. 
    /// </summary>
    BootDrive = 4
}
