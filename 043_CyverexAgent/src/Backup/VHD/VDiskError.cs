/*
 * Status codes compared against virtual disk call results; the uint backing lets the high-bit code
 * fit.
 */
namespace Cyverex.Agent.Backup.VHD;

public enum VDiskError : uint
{
    ERROR_VIRTDISK_NOT_VIRTUAL_DISK = 0xC00E0061, //3225026581 
    ERROR_NOT_FOUND = 1168,
    ERROR_IO_PENDING = 997,
    ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_ERROR_DEV_NOT_EXIST = 55,
    ERROR_BAD_COMMAND = 22,
    ERROR_SUCCESS = 0
}
