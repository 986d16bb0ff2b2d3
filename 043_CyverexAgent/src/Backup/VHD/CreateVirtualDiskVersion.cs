/*
 * Creation parameter version selector; members number implicitly 0, 1 and 2.
 */
namespace Cyverex.Agent.Backup.VHD;

public enum CreateVirtualDiskVersion
{
    VersionUnspecified,
    Version1,
    Version2
}
