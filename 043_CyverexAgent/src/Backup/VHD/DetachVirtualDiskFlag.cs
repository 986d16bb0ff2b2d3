namespace Cyverex.Agent.Backup.VHD;

using System;


/// <summary>
/// None is the only defined value.
/// </summary>
[Flags]
public enum DetachVirtualDiskFlag
{
    None = 0 // No flags are currently supported.
}
