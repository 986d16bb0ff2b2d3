/*
 * Holds the report's column descriptions and the dynamic header row built from them.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace Cyverex.ServiceManager.Reporting.Csv;

internal class CsvLayout
{
    internal IEnumerable<CsvProperty> Items { get; set; }

    internal ExpandoObject Header { get; set;}
}
