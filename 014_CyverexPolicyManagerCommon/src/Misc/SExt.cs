/*
 * Converts between plain character sequences and SecureString in both directions; null input gives
 * null either way.
 */
using System.Collections.Generic;
using System.Security;

namespace Cyverex.PolicyManager.Common.Misc
{
    public static class SExt
    {
        /// <summary>
        /// The result is made read-only, so callers cannot append to it or change it afterwards.
        /// </summary>
        public static SecureString ToSecureStr(this IEnumerable<char> input)
        {
            if (input == null)
                return null;

            var ss = new SecureString();
            foreach (var c in input)
                ss.AppendChar(c);
            ss.MakeReadOnly();
            return ss;
        }

        public static string ToInsecureStr(this SecureString input)
        {
            string result = null;
            if (input == null)
                return result;

            // The unmanaged BSTR copy is zeroed and freed in finally, even when building the
            // managed string throws.
            var ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(input);
            try
            {
                result = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
            }

            return result;
        }
    }
}
