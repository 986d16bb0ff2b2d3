/*
 * Selects which parameter structure version goes with an open-virtual-disk request.
 */
namespace Cyverex.Agent.Backup.VHD;

public enum OpenVirtualDiskVersion
{
    VersionUnspecified = 0,
    Version1 = 1,
    Version2 = 2,
}
