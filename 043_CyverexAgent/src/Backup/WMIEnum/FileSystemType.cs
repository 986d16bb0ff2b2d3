namespace Cyverex.Agent.Backup.WMIEnum;

/// <summary>
/// WMI MSFT_Volume FileSystemType values.
/// </summary>
public enum FileSystemType: ushort
{
    Unknown = 0,
    Threshold = 1,
    UFS = 2,
    HFS = 3,
    FAT = 4,
    FAT16 = 5,
    FAT32 = 6,
    NTFS4 = 7,
    NTFS5 = 8,
    XFS = 9,
    AFS = 10,
    EXT2 = 11,
    EXT3 = 12,
    ReiserFS = 13,
    NTFS = 14,
    ReFS = 15
}
