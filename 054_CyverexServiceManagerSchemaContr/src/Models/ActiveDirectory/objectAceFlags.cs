/*
 * Byte flags; both present bits together make 0x3.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum objectAceFlags : byte
{
    None = 0x0,
    ObjectAceTypePresent = 0x1,
    InheritedObjectAceTypePresent = 0x2
}
