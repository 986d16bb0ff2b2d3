/*
 * Flag bits over uint, which GenericRead needs because 0x80000000 lies beyond the range of int.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

[Flags]
public enum accessMask : uint
{
    CreateChild = 0x00000001,
    DeleteChild = 0x00000002,
    List = 0x00000004,
    ExtendedWrite = 0x00000008,
    ReadProperty = 0x00000010,
    WriteProperty = 0x00000020,
    DeleteTree = 0x00000040,
    ListObject = 0x00000080,
    ControlAccess = 0x00000100,
    Delete = 0x00010000,
    ReadPermissions = 0x00020000,
    WriteDacl = 0x00040000,
    WriteOwner = 0x00080000,
    GenericAll = 0x10000000,
    GenericExecute = 0x20000000,
    GenericWrite = 0x40000000,
    GenericRead = 0x80000000,
    /// <summary>
    /// FullControl is the nine low rights (0x1FF) plus Delete, ReadPermissions, WriteDacl and
    /// WriteOwner (0xF0000), without any Generic bit.
    /// </summary>
    FullControl = 0x000F01FF
}
