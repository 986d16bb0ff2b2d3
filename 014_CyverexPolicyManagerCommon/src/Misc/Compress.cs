/*
 * Gzip-compresses UTF-8 text into bytes and back, with Base64 wrappers that carry the compressed
 * bytes as a string. GetZipContent runs Zip and then Base64-encodes the result. GetUnZipContent
 * Base64-decodes and then runs Unzip, so a value has to go through the two wrappers as a pair.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Cyverex.PolicyManager.Common.Misc
{
    public class Compress
    {
        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, which marks the end of the source;
        /// neither stream is rewound or closed here.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        public static byte[] Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so that its last block and footer are
                // written into mso; reading mso earlier would give truncated data.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    CopyTo(msi, gs);
                }

                return mso.ToArray();
            }
        }

        public static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        public static string GetZipContent(string inStr)
        {
            // Blank or whitespace-only input becomes an empty string, not compressed data, so such
            // values do not round-trip.
            if (string.IsNullOrWhiteSpace(inStr)) return string.Empty;
            return Convert.ToBase64String(Zip(inStr));
        }

        public static string GetUnZipContent(string inStr)
        {
            if (string.IsNullOrWhiteSpace(inStr)) return string.Empty;
            return Unzip(Convert.FromBase64String(inStr));
        }
    }
}
