namespace Cyverex.Agent.Backup.VHD;

/// <summary>
/// Version1 takes no extra parameters.
/// </summary>
public enum CompactVirtualDiskVersion
{
    /// <summary>
    /// Unspecified version.
    /// </summary>
    VersionUnspecified = 0,

    /// <summary>
    /// No parameters, all defaults.
    /// </summary>

    Version1 = 1
}
