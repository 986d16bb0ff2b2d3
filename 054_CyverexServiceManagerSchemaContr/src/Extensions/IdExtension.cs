/*
 * Compares and decodes identifier strings. Two spellings of one GUID count as the same ID, and
 * Base64 payloads become GUID or hex text. DecodeBase64Id gets its raw bytes from DecodeBase64.
 */
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.Schema.Contracts.Extensions
{
    public static class IdExtension
    {
        /// <summary>
        /// A null on either side gives false, even when both are null. A case-insensitive match
        /// wins first; only then are both sides parsed as GUIDs, so a braced form and a plain
        /// hyphenated form of one GUID compare equal.
        /// </summary>
        public static bool IsIdEqual(this string? leftId, string? rightId)
        {
            if (leftId is null || rightId is null)
            {
                return false;
            }
            if (leftId.Equals(rightId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var parseLeft = Guid.TryParse(leftId, out Guid leftGuid);
            var parseRight = Guid.TryParse(rightId, out Guid rightGuid);
            return parseLeft && parseRight && leftGuid == rightGuid;
        }

        /// <summary>
        /// Exactly 16 decoded bytes (Marshal.SizeOf&lt;Guid&gt;()) become a GUID string, and any
        /// other length becomes lowercase hex: "Cv8=" decodes to 0x0A 0xFF and returns "0aff".
        /// Invalid Base64 or any exception returns an empty string.
        /// </summary>
        public static string DecodeBase64Id(this string base64Id)
        {
            try
            {
                var decodedBytes = DecodeBase64(base64Id);
                if (decodedBytes is null)
                {
                    return string.Empty;
                }
                if (decodedBytes?.Length == Marshal.SizeOf<Guid>())
                {
                    return new Guid(decodedBytes).ToString();
                }
                //try to decode as hex string


                return string.Join(string.Empty, decodedBytes.Select(item =>
                {
                    return item.ToString("x2");
                }));
            }
            catch (System.Exception)
            {

            }
            return string.Empty;
        }

        public static byte[]? DecodeBase64(this string base64)
        {
            // Base64 text always decodes to fewer bytes than it has characters, so a buffer of the
            // input length is large enough.
            var span = new Span<byte>(new byte[base64.Length]);
            var success = Convert.TryFromBase64String(base64, span, out int bytesParsed);
            if (success)
            {
                return span[..bytesParsed].ToArray();
            }
            return default;
        }

        public static bool IsBase64(this string base64)
        {
            var span = new Span<byte>(new byte[base64.Length]);
            return Convert.TryFromBase64String(base64, span, out int bytesParsed);
        }
    }
}
