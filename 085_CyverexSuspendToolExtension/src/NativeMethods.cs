using System;
using System.Runtime.InteropServices;
using Cyverex.SuspendTool.Extension.Misc;

namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// The Windows functions the extension calls: menu items, SID parsing and the product branding string.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool InsertMenuItem(IntPtr hMenu, uint uItem, bool fByPosition, ref MENUITEMINFO mii);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        [DllImport("winbrand.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr BrandingFormatString(string format);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GlobalFree(IntPtr hMem);
    }
}
