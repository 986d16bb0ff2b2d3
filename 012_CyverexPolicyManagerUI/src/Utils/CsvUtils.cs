using System.IO;
using System.Linq;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Writing CSV fields and finding a file's delimiter.
    /// </summary>
    public static class CsvUtils
    {
        private static readonly char[] Separators = { ',', ';', '\t', '|' };

        /// <summary>The field as CSV writes it: in double quotes (inner quotes doubled) when it holds the separator, a quote or a line break.</summary>
        public static string EscapeAndAppendString(string value, char separator)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            if (value.IndexOf(separator) >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>The delimiter of a CSV file: the one of ',', ';', tab and '|' its first line holds most often outside quotes (',' when none).</summary>
        public static char DetectSeparator(string fileName)
        {
            string firstLine;
            using (var reader = new StreamReader(fileName, true))
            {
                firstLine = reader.ReadLine() ?? string.Empty;
            }
            bool quoted = false;
            var counts = Separators.ToDictionary(c => c, c => 0);
            foreach (char c in firstLine)
            {
                if (c == '"')
                    quoted = !quoted;
                else if (!quoted && counts.ContainsKey(c))
                    counts[c]++;
            }
            var best = counts.OrderByDescending(p => p.Value).First();
            return best.Value > 0 ? best.Key : ',';
        }
    }
}
