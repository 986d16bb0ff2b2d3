/*
 * Asks the Windows IsTextUnicode function in Advapi32 whether a byte buffer looks like Unicode
 * text.
 */
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal class PlatformCalls
    {
        [DllImport("Advapi32", SetLastError = true)]
        private static extern bool IsTextUnicode(byte[] buf, int len, ref int opt);

        public static bool IsBufferUnicodeText(byte[] buffer)
        {
            // A null or empty buffer is answered as not Unicode without a native call.
            if (buffer == null || buffer.Length == 0)
            {
                return false;
            }
            int zero = 0;
            return IsTextUnicode(buffer, buffer.Length, ref zero);
        }
    }
}
