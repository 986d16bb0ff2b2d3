/*
 * Numeric drive type codes, ranging from unknown and invalid root through RAM disk.
 */
namespace Cyverex.Agent.Backup.WMIEnum;

public enum DriveType: ushort
{
    Unknown = 0,
    InvalidRootPath = 1,
    Removable = 2,
    Fixed = 3,
    Remote = 4,
    CDROM = 5,
    RAMDisk = 6
}
