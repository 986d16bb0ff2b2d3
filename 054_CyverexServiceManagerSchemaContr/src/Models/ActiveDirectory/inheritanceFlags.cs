/*
 * ContainerInherit is 0x1 here but 0x2 in aceFlags, so convert between the two by name, not by
 * number.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum inheritanceFlags
{
    None = 0,
    ContainerInherit = 0x1,
    ObjectInherit = 0x2
}
