/*
 * Byte flags with two masks: InheritanceFlags 0x0F is the four inherit bits OR-ed together, and
 * AuditFlags 0xC0 is SuccessfulAccess | FailedAccess.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum aceFlags : byte
{
    None = 0x0,
    ObjectInherit = 0x1,
    ContainerInherit = 0x2,
    NoPropagateInherit = 0x4,
    InheritOnly = 0x8,
    InheritanceFlags = 0x0F,
    Inherited = 0x10,
    SuccessfulAccess = 0x40,
    FailedAccess = 0x80,
    AuditFlags = 0xC0
}
