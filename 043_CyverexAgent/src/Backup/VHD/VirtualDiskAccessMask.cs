/*
 * Virtual disk access rights. Composite members are OR-ed bits: Read =
 * AttachReadOnly|Detach|GetInfo, and Writable = AttachReadWrite|Create|MetaOperations.
 */
using System;

namespace Cyverex.Agent.Backup.VHD;

[Flags]
public enum VirtualDiskAccessMask
{
    None = 0,
    AttachReadOnly = 0x00010000,
    AttachReadWrite = 0x00020000,
    Detach = 0x00040000,
    GetInfo = 0x00080000,
    Create = 0x00100000,
    MetaOperations = 0x00200000,
    Read = 0x000d0000,
    All = 0x003f0000,
    Writable = 0x00320000,
}
