namespace Cyverex.Suspend
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Windows functions the utility methods call.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

        [DllImport("winbrand.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr BrandingFormatString(string format);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GlobalFree(IntPtr hMem);
    }
}
