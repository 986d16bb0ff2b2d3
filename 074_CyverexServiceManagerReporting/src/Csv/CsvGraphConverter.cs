/*
 * Renders a graph object as a single CSV cell. An object that has a name, a path and a type
 * collapses to its name. Otherwise its properties print as {key: value; ...}. Nested graph objects
 * are formatted recursively. Other values first go through ReplaceDefaultConverter and are then
 * printed by whatever converter the row's cache holds for their runtime type. Values that are not
 * graph objects fall back to CsvHelper's default conversion.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Ensure.That;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using System;

namespace Cyverex.ServiceManager.Reporting.Csv;

public class CsvGraphConverter : DefaultTypeConverter
{
    #region Constructors
    #endregion

    #region Methods
    public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
    {
        if (value is not GraphObject graphItem)
        {
            return base.ConvertToString(value, row, memberMapData);
        }

        return FormatGraph(graphItem, row, memberMapData);
    }

    private string FormatGraph(GraphObject graph, IWriterRow row, MemberMapData memberMapData)
    {
        string name = graph.GetObjectName();
        string path = graph.GetObjectPath() ?? graph.GetOriginalPath();
        // All three values must be non-empty for the short form. The path falls back to the
        // original path, and the type falls back to the link type.
        string t = graph.GetObjectType() ?? graph.GetLinkType();

        if (!string.IsNullOrEmpty(path)
            && !string.IsNullOrEmpty(name)
            && !string.IsNullOrEmpty(t))
        {
            return name;
        }

        var props = graph.Properties
            .GroupBy(p => p.Key.Split("@").FirstOrDefault());

        //INSERT AS DISPLAY NAME METADATA FROM ORIGINAL GRAPH
        bool hasDuplicates = props
            .Any(a => a.Count() > 1);
        // When any group holds several keys, the graph is rebuilt with one entry per base key. A
        // multi-key group is renamed to its displayName annotation when one exists. Annotation
        // entries are not copied, and base keys with a null value are skipped.
        if (hasDuplicates)
        {
            var uniqueGraph = new GraphObject();

            foreach (var objProps in props)
            {   
                string key = objProps.Key;
                object propValue = graph.Get(key);
                if (propValue == null)
                {
                    continue;
                }

                if (objProps.Count() > 1)
                {
                    string displayName = graph
                        .Get<string>(GetInstanceAnnoattion(key, "displayName"), null);
                    if (!StringExtension.IsEmpty(displayName))
                    {
                        key = displayName;
                    }
                }

                uniqueGraph.Set(key, propValue, false);
            }

            graph = uniqueGraph;
        }

        // Null values and odata type annotations are left out of the printed list.
        var properties = graph.Properties
            .Where(prop => prop.Value != null
                && !prop.Key.EndsWith("@odata.type"))
            .Select(prop =>
            {
                string printedProp = null;
                if (prop.Value is GraphObject subGraph)
                {
                    printedProp = FormatGraph(subGraph, row, memberMapData);
                }
                else
                {
                    row.Configuration.ReplaceDefaultConverter(prop.Value);

                    ITypeConverter converter = row.Configuration.TypeConverterCache.GetConverter(prop.Value?.GetType());
                    printedProp = converter != null
                        ? converter.ConvertToString(prop.Value, row, memberMapData)
                        : base.ConvertToString(prop.Value, row, memberMapData);
                }
                // A converter result of null prints as the literal text null.
                return prop.Key + ": " + (printedProp ?? "null");
            })
            .ToArray();

        string GetInstanceAnnoattion(string propName, string additionalProp) =>
            $"{propName}@cyverex.schema.{additionalProp}";

        return "{" + string.Join("; ", properties) + "}";
    }
    #endregion
}
