using System.Collections.Generic;
using System.Security;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts.Extensions
{
    /// <summary>
    /// String extenseions.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts an enumerable of char into secure string.
        /// </summary>
        /// <param name="inp">Input string.</param>
        /// <returns>Seucure string</returns>
        public static SecureString MakeSecure(this IEnumerable<char> inp)
        {
            // Null input returns null instead of an empty secure string.
            if (inp == null) return null;

            SecureString ss = new SecureString();
            foreach (char c in inp)
                ss.AppendChar(c);
            // Read-only so callers cannot append to or change the secret after it is built.
            ss.MakeReadOnly();
            return ss;
        }
    }
}
