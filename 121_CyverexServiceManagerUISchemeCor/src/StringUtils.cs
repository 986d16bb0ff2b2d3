/*
 * Helpers that build dashed type ids, underscore-joined child ids, first-letter case changes and
 * spaced title names.
 */
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.UIScheme.Core
{
    public static class StringUtils
    {
        public static string GetDashedId<T>(bool skipLastWord = true) => GetDashedId(typeof(T).Name, skipLastWord);

        public static string GetDashedId(string className, bool skipLastWord = true)
        {
            // Only a capital followed by lowercase letters counts as a word, so "UIScheme" yields
            // just "scheme".
            var matches = Regex.Matches(className, "([A-Z][a-z]+)")
                .Cast<Match>()
                .Select(m => m.Value.ToLowerInvariant());

            if (skipLastWord)
            {
                // Drops the final word, so "OrderEditScheme" becomes "order-edit"; a one-word name
                // becomes empty.
                matches = matches.Take(matches.Count() - 1);
            }

            return string.Join("-", matches);
        }

        public static string GetId(this string parentId, params object[] id)
        {
            var pathParts = id.Where(i => i != null);
            // Null parts are skipped: "a".GetId(1, null, "b") gives "a_1_b", and a blank parent
            // gives "1_b".
            return parentId + (!string.IsNullOrWhiteSpace(parentId) ? "_" : "") + string.Join("_", pathParts);
        }

        /// <summary>
        /// Needs a non-empty string, because s[0] throws otherwise.
        /// </summary>
        public static string ToCamelCase(this string s) => char.ToLowerInvariant(s[0]) + s[1..];

        public static string ToPascalCase(this string s) => char.ToUpperInvariant(s[0]) + s[1..];

        private static string RemoveMatches(string s, string[] matches)
        {
            foreach (var i in matches)
            {
                s = s.Replace(i, string.Empty);
            }

            return s.Trim();
        }

        public static string MakePascal(this string str)
            => str.Length <= 1 ? str.ToUpperInvariant() : char.ToUpperInvariant(str.First()) + str[1..];

        public static string ToTitleName(this string name)
        {
            // Spaces go before each capital that follows a lowercase letter, before each capital
            // that starts a lowercase run, and before each digit run, so "HTTPStatusCode2" becomes
            // "HTTP Status Code 2".
            var spaced = Regex.Replace(name, @"((?<=[a-z])[A-Z]|[A-Z](?=[a-z])|\d+)", " $1").Trim();
            var capitalised = string.Join(" ", spaced.Split(" ").Select(s => s.MakePascal()));
            return capitalised;
        }

        public static string ToDisplayName(this string s) => DisplayNameHelper.Beautify(s, false);
    }
}
