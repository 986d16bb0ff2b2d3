/*
 * The bits here are 0x1 and 0x2, while aceFlags uses 0x4 and 0x8 for the same names.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum propagationFlags
{
    None = 0,
    NoPropagateInherit = 0x1,
    InheritOnly = 0x2
}
