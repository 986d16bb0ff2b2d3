/*
 * MBR partition type codes; the values are sparse, not sequential.
 */
namespace Cyverex.Agent.Backup.WMIEnum;

public enum MbrType: ushort
{
    FAT12=1,
    FAT16=4,
    Extended=5,
    Huge=6,
    IFS=7,
    FAT32=12
}
