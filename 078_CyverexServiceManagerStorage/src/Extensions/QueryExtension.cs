/*
 * Query text helpers: SQL literal escaping, and a reversible hex encoding for skip tokens.
 */
using System;
using System.Linq;
using System.Text;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class QueryExtension
    {
        internal static string EscapeLiteral(this string text)
        {
            // Doubles single quotes for use inside a quoted SQL literal; for example, "O'Brien"
            // becomes "O''Brien".
            return text.Replace("'", "''");
        }

        internal static string EncodeSkipToken(this string skipToken)
        {
            // UTF-8 bytes become uppercase hex with no separators, so "ab" becomes "6162".
            return BitConverter.ToString(Encoding.UTF8.GetBytes(skipToken)).Replace("-", string.Empty);
        }

        internal static string DecodeSkipToken(this string skipToken)
        {
            // Reads the token two characters at a time; a trailing odd character is dropped, and a
            // non-hex pair throws a FormatException.
            return Encoding.UTF8.GetString(Enumerable.Range(0, skipToken.Length / 2)
                               .Select(item => skipToken.Substring(item * 2, 2))
                               .Select(item => Convert.ToByte(item, 16))
                               .ToArray());
        }
    }
}
