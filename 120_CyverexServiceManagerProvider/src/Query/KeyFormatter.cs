using System.Globalization;
using System.Linq;
using Microsoft.OData;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Query
{
    /// <summary>
    /// Writes a key segment as path text: a single key as "/value" when keys are path segments,
    /// otherwise, and for composite keys, in the parentheses form.
    /// </summary>
    internal static class KeyFormatter
    {
        public static string FormatSegment(KeySegment segment, bool keySegments)
        {
            var keys = segment.Keys.ToArray();
            if (keySegments && keys.Length == 1)
            {
                return $"/{System.Convert.ToString(keys[0].Value, CultureInfo.InvariantCulture)}";
            }

            var text = keys.Length == 1
                ? ODataUriUtils.ConvertToUriLiteral(keys[0].Value, ODataVersion.V4)
                : string.Join(",", keys.Select(n => $"{n.Key}={ODataUriUtils.ConvertToUriLiteral(n.Value, ODataVersion.V4)}"));
            return $"({text})";
        }
    }
}
