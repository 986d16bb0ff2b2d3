/*
 * Converts bytes to and from the URL-safe Base64 form, which swaps '+' and '/' for '-' and '_' and
 * drops the '=' padding.
 */
using System;

namespace Cyverex.PolicyManager.Common.Utils
{
    public static class Base64Url
    {
        public static string ToString(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromString(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            string replace = text.Replace('_', '/').Replace('-', '+');
            // Restores the padding that encoding dropped: a remainder of 2 needs '==' and 3 needs
            // '=', so 6 characters become 8, while remainder 1 passes through unchanged.
            switch (replace.Length % 4)
            {
                case 2:
                    return Convert.FromBase64String(replace + "==");
                case 3:
                    return Convert.FromBase64String(replace + "=");
                default:
                    return Convert.FromBase64String(replace);
            }
        }
    }
}
