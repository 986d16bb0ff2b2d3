/*
 * Menu item state values. Unchecked, unhilite and enabled all equal zero, so a bit test cannot
 * detect them.
 */
namespace Cyverex.SuspendTool.Extension.Misc
{
    enum MFS : uint
    {
        MFS_ENABLED = 0x00000000,
        MFS_UNCHECKED = MFS_ENABLED,
        MFS_UNHILITE = MFS_ENABLED,
        MFS_GRAYED = 0x00000003,
        MFS_DISABLED = MFS_GRAYED,
        MFS_CHECKED = 0x00000008,
        MFS_HILITE = 0x00000080,
        MFS_DEFAULT = 0x00001000
    }
}
