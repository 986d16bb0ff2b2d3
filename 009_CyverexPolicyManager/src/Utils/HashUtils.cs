using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// SHA-256 hashes that replication compares between publisher and subscriber (ReplicationHash.Hash) to find the
    /// settings, rules and images that changed.
    /// </summary>
    public static class HashUtils
    {
        /// <summary>
        /// Hash of the text's UTF-8 bytes; null hashes like an empty string.
        /// </summary>
        public static byte[] CalculateHash(string value)
        {
            return CalculateHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Hash of the bytes a Base64 text holds (an image sent by the publisher).
        /// </summary>
        public static byte[] CalculateHashFromBase64(string base64)
        {
            return CalculateHash(System.Convert.FromBase64String(base64 ?? string.Empty));
        }

        /// <summary>
        /// Hash of a file's content; null when no path is given or the file is not there.
        /// </summary>
        public static byte[] CalculateFileHash(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// True when both hashes hold the same bytes (or both are null).
        /// </summary>
        public static bool HashEquals(byte[] first, byte[] second)
        {
            if (first == null || second == null)
                return first == second;

            return first.SequenceEqual(second);
        }

        private static byte[] CalculateHash(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }
    }
}
