/*
 * Decodes a hex string into bytes, two characters per byte.
 */
using System;

namespace Cyverex.PolicyManager.Common.Utils
{
    public static class HexStringUtils
    {
        public static byte[] ToByteArray(string str)
        {
            if (str == null)
                throw new ArgumentNullException("str");

            if (str.Length % 2 != 0)
                throw new ArgumentException("str");

            var bytes = new byte[str.Length >> 1];
            for (int i = 0; i < bytes.Length; ++i)
                bytes[i] = (byte)((((str[i << 1] % 32 + 9) % 25) << 4) + ((str[(i << 1) + 1] % 32 + 9) % 25));

            return bytes;
        }
    }
}
