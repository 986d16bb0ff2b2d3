namespace Cyverex.Agent.Backup.Contracts.VSS;

/// <summary>
/// Mutable struct: copies taken from collections are independent, so changing a copy does not
/// update the stored item.
/// </summary>
public struct SnapshotFile
{
    /// <summary>
    /// VSS Writer Id
    /// </summary>
    public Guid WriterId { get; set; }
    /// <summary>
    /// VSS Writer component name
    /// </summary>
    public string ComponentName { get; set; }
    /// <summary>
    /// Absolute path to snapshot file
    /// </summary>
    public string FilePath { get; set; }
    /// <summary>
    /// Original file absolute path
    /// </summary>
    public string OriginalFilePath { get; set; }
    /// <summary>
    /// Source voulme mount path
    /// </summary>
    public string OriginalRootPath { get; set; }
    /// <summary>
    /// Source voulme mount path
    /// </summary>
    public string SourceVolume { get; set; }
    /// <summary>
    /// Snapshot volume mapping '\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy...\
    /// </summary>
    public string VolumeShadowCopy { get; set; }
    /// <summary>
    /// Snapshot file size
    /// </summary>
    public ulong Size { get; set; }
    /// <summary>
    /// Is snapshot item a directory
    /// </summary>
    public bool IsDirectory { get; set; }
    /// <summary>
    /// Is snapshot item a symbolic lnik
    /// </summary>
    public bool IsSymbolicLink { get; set; }
    /// <summary>
    /// Is snapshot item a reparse point
    /// </summary>
    public bool IsReparsePoint { get; set; }
    /// <summary>
    /// Set by consumers of the snapshot list; nothing in this struct assigns it.
    /// </summary>
    public string FinalPath { get; set; }

    /// <summary>
    /// Size is in the units set by whoever filled it.
    /// </summary>
    public override string ToString()
    {
        return $"{FilePath}; SourceVolume:{SourceVolume}; Size: {Size}";
    }
}
