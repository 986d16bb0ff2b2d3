/*
 * Flags that choose which menu item fields a get or set call reads or writes. Combine them with
 * OR.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Misc
{
    [Flags]
    enum MIIM : uint
    {
        MIIM_STATE = 0x00000001,
        MIIM_ID = 0x00000002,
        MIIM_SUBMENU = 0x00000004,
        MIIM_CHECKMARKS = 0x00000008,
        MIIM_TYPE = 0x00000010,
        MIIM_DATA = 0x00000020,
        MIIM_STRING = 0x00000040,
        MIIM_BITMAP = 0x00000080,
        MIIM_FTYPE = 0x00000100
    }
}
