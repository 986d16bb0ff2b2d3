/*
 * Classifies search text. IsDn checks for a leading CN=, OU= or DC= in any case. IsUpn requires an
 * @ that splits the text into exactly two non-empty parts: user@domain passes, @domain and a@b@c
 * do not.
 */
using System;

namespace Cyverex.PolicyManager.Common
{
    public static class QuickSearchUtils
    {
        public static bool IsDn(string searchText)
        {
            return searchText != null && (searchText.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) || searchText.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) || searchText.StartsWith("DC=", StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsUpn(string searchText)
        {
            return searchText != null && searchText.Contains("@") && searchText.Split(new[] {'@'}, StringSplitOptions.RemoveEmptyEntries).Length == 2;
        }
    }
}
