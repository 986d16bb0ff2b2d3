/*
 * Decodes base64url text by restoring '+' and '/' and re-adding the padding that the URL form
 * leaves out.
 */
using System;

namespace Cyverex.Graph.Common.Utils
{
    public static class B64UrlUtils
    {
        public static Byte[] Base64UrlDecodeToBytes(String arg)
        {
            var b64 = arg.Replace('-', '+').Replace('_', '/');
            // Padding follows length mod 4: remainder 2 (for example, 6 characters) gets "==",
            // remainder 3 gets "=", and remainder 1 throws.
            switch (b64.Length % 4)
            {
                case 0: return Convert.FromBase64String(b64);
                case 2: b64 += "=="; goto case 0;
                case 3: b64 += "="; goto case 0;
                default: throw new InvalidOperationException("arg");
            }
        }
    }
}
