/*
 * Win32 file access, attribute and creation-disposition constants grouped in one unsigned enum.
 */
namespace Cyverex.Agent.Backup.VHD;

public enum VDiskFlags : uint

{
    GENERIC_READ = 0x80000000,
    GENERIC_WRITE = 0x40000000,
    FILE_ATTRIBUTE_NORMAL = 0x00000080,
    CREATE_NEW = 1,
    CREATE_ALWAYS =2,
    OPEN_EXISTING = 3
}
