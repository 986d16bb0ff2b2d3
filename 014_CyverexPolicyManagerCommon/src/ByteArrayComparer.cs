/*
 * Lets byte arrays act as dictionary or set keys by their content: equality is delegated to
 * MiscUtils.AreArraysEquals, and the hash is built from every byte.
 */
using Cyverex.PolicyManager.Common.Utils;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common
{
    public sealed class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new ByteArrayComparer();

        public bool Equals(byte[] x, byte[] y)
        {
            return MiscUtils.AreArraysEquals(x, y);
        }

        public int GetHashCode(byte[] key)
        {
            if (key == null)
                return 0;

            var res = 0;

            foreach (var el in key)
                res = res + (res * 23) + el;

            return res;
        }
    }
}
