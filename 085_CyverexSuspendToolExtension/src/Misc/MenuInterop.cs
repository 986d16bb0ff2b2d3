using System;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.Misc
{
    /// <summary>
    /// Menu item types (MENUITEMINFO.fType).
    /// </summary>
    enum MFT : uint
    {
        MFT_STRING = 0x00000000,
        MFT_BITMAP = 0x00000004,
        MFT_SEPARATOR = 0x00000800
    }

    /// <summary>
    /// Flags the shell passes to IContextMenu.QueryContextMenu.
    /// </summary>
    static class NativeConstants
    {
        public const uint CMF_NORMAL = 0x00000000;
        public const uint CMF_DEFAULTONLY = 0x00000001;
    }

    /// <summary>
    /// A menu item as InsertMenuItem takes it; field order and sizes follow the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MENUITEMINFO
    {
        public uint cbSize;
        public MIIM fMask;
        public MFT fType;
        public MFS fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    /// <summary>
    /// The command the shell asks IContextMenu.InvokeCommand to run; verb holds the command offset in its low word.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CMINVOKECOMMANDINFO
    {
        public uint cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public IntPtr verb;
        [MarshalAs(UnmanagedType.LPStr)]
        public string parameters;
        [MarshalAs(UnmanagedType.LPStr)]
        public string directory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
    }
}
