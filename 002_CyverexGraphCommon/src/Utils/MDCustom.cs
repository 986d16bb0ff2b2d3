using System;
using System.Security.Cryptography;

namespace Cyverex.Graph.Common.Utils
{
    /// <summary>
    /// Digest used to name cache files after what they hold; not a security check.
    /// </summary>
    public static class MDCustom
    {
        /// <summary>
        /// Computes the 16-byte digest of the data.
        /// </summary>
        public static Byte[] ComputeHashInt(Byte[] data)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(data);
        }
    }
}
