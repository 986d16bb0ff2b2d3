/*
 * Creation flags; FullPhysicalAllocation preallocates the whole disk instead of letting it grow.
 */
using System;

namespace Cyverex.Agent.Backup.VHD;

[Flags]
public enum CreateVirtualDiskFlags
{
    None = 0,
    FullPhysicalAllocation = 0x00000001
}
