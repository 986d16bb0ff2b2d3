/*
 * Identifies a virtual disk file's format, distinguishing VHD from VHDX.
 */
namespace Cyverex.Agent.Backup.VHD;

public enum VirtualStorageDeviceType
{
    Unknown = 0,
    VHD = 2,
    VHDX = 3
}
