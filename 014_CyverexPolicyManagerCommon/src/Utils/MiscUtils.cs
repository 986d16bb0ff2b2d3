using System.Linq;

namespace Cyverex.PolicyManager.Common.Utils
{
    public static class MiscUtils
    {
        /// <summary>
        /// Two nulls are equal; a null and an array are not; otherwise the lengths and every byte must match.
        /// </summary>
        public static bool AreArraysEquals(byte[] x, byte[] y)
        {
            if (x == null || y == null)
                return x == y;

            return x.SequenceEqual(y);
        }
    }
}
