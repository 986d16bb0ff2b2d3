/*
 * uint flag bits, high bits first; CacheData at 0x80000000 needs the unsigned type. The bits
 * 0x00400000 and 0x00080000, and all bits below 0x10000, carry no member.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum nodeDbflags : uint
{
    CacheData = 0x80000000,
    ZoneRoot = 0x40000000,
    AuthZoneRoot = 0x20000000,
    ZoneDelegation = 0x10000000,
    RecordDefaultTtl = 0x08000000,
    RecordTtlChange = 0x04000000,
    RecordCreatePtr = 0x02000000,
    NodeSticky = 0x01000000,
    NodeComplete = 0x00800000,
    SuppressNotify = 0x00010000,
    AgingOn = 0x00020000,
    OpenAcl = 0x00040000,
    RecordWireFormat = 0x00100000,
    SuppressRecordUpdatePtr = 0x00200000
}
