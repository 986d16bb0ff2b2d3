namespace Cyverex.Agent.Backup.VHD;

using System;

/// <summary>
/// Values follow implicit numbering: NoZeroScan is 1 and NoBlockMoves is 2, so they can be
/// combined.
/// </summary>
[Flags]
public enum CompactVirtualDiskFlags
{
    None = 0,
    /// <summary>
    /// Specifies that zero block scanning is to be disabled
    /// </summary>
    NoZeroScan,

    /// <summary>
    /// Specifies to not perform a block move optimization step, which can be time consuming, 
    /// when performing a full file defragmentation during compaction
    /// </summary>
    NoBlockMoves
}
