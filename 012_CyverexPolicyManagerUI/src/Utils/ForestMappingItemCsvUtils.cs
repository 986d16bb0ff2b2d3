using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common.CrossServiceSearch;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The forest mapping list as CSV: one column for each field of a mapping, in any order on import.
    /// </summary>
    public static class ForestMappingItemCsvUtils
    {
        public static readonly string[] Columns = { "Forest", "GC", "WebPortalUrl", "WebQueryId", "Credentials" };

        private static string[] Fields(ForestMappingItem item)
        {
            return new[] { item.Forest, item.GC, item.WebPortalUrl, item.WebQueryId, item.Credentials };
        }

        /// <summary>The header line and one line for each mapping.</summary>
        public static List<string> ExportToCsv(List<ForestMappingItem> items, string delimiter)
        {
            char separator = delimiter[0];
            var lines = new List<string> { string.Join(delimiter, Columns.Select(c => CsvUtils.EscapeAndAppendString(c, separator))) };
            lines.AddRange(items.Select(i => string.Join(delimiter, Fields(i).Select(f => CsvUtils.EscapeAndAppendString(f, separator)))));
            return lines;
        }

        /// <summary>The mappings of the records, each field taken from the column of its name.</summary>
        public static List<ForestMappingItem> ImportFromCsv(string[] headers, CsvReader csv)
        {
            Func<string, int> index = name => Array.FindIndex(headers, h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
            var items = new List<ForestMappingItem>();
            while (csv.ReadNextRecord())
            {
                items.Add(new ForestMappingItem
                {
                    Forest = csv[index("Forest")],
                    GC = csv[index("GC")],
                    WebPortalUrl = csv[index("WebPortalUrl")],
                    WebQueryId = csv[index("WebQueryId")],
                    Credentials = csv[index("Credentials")]
                });
            }
            return items;
        }
    }
}
