/*
 * Writes report entities to a CSV stream, turning each entity into one or more rows whose columns
 * come from a layout built once from the report configuration. InitializeAsync must run first: it
 * opens a UTF-8 writer over the stream, builds the layout from the query's selected properties,
 * installs the date and graph converters and writes the header line. AddRowAsync and AddRowsAsync
 * pass each entity through ToRows, where an expanded structured or collection property multiplies
 * the entity's row into one copy per child item. CompleteAsync disposes and clears both writers,
 * so rows must be added before it is called.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Ensure.That;
using CsvHelper;
using CsvHelper.Configuration;
using MoreLinq;
using Cyverex.ServiceManager.Service.Contracts;
using System.Collections;
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.Reporting.Csv;

internal sealed class CsvReportWriter : IReportWriter
{
    #region Fields
    /// <summary>
    /// These three fields are set by InitializeAsync and stay null until then; Dispose clears the
    /// two writers again.
    /// </summary>
    private TextWriter textWriter;
    private CsvWriter csvWriter;
    private CsvLayout layout;

    private readonly ISchema schema;
    private readonly ITimeZones timeZones;
    private readonly IDisplayTypes displayTypes;
    private readonly IAnnotationHelper annotationHelper;
    private readonly IAnnotationLookup annotationLookup;

    /// <summary>
    /// Resolved once here so BuildProperty can compare types by reference to drop the name prefix
    /// and add the removed and added child columns.
    /// </summary>
    private readonly IEdmStructuredType modifiedPropertyType;
    #endregion

    #region Constructors
    public CsvReportWriter(
        ISchema schema,
        ITimeZones timeZones,
        IDisplayTypes displayTypes,
        IAnnotationHelper annotationHelper,
        IAnnotationLookup annotationLookup)
    {
        this.annotationHelper = annotationHelper;
        this.timeZones = timeZones;
        this.schema = schema;
        this.displayTypes = displayTypes;
        this.annotationLookup = annotationLookup;

        modifiedPropertyType = schema
            .GetStructuredType("cyverex.graph.modifiedProperty");
    }
    #endregion

    #region Methods
    public Task InitializeAsync(Stream stream, ReportConfig config)
    {
        // Any config that is not a CsvReportConfig becomes null here and the following check
        // throws.
        var csvConfig = config as CsvReportConfig;
        EnsureArg.IsNotNull(csvConfig);

        textWriter = new StreamWriter(stream, Encoding.UTF8);
        csvWriter = new CsvWriter(textWriter, CultureInfo.InvariantCulture);

        // The layout drives both the header written below and every row built later by ToRows.
        layout = BuildLayout(csvConfig);

        // One converter instance, set with the offset of the report's time zone, serves both
        // DateTime and DateTimeOffset values.
        CsvDateTimeConverter dateConverter = new(timeZones.GetOffsetSpan(config.TimeZone));
        csvWriter.Configuration.ReplaceConverter(typeof(DateTime), dateConverter);
        csvWriter.Configuration.ReplaceConverter(typeof(DateTimeOffset), dateConverter);

        csvWriter.Configuration.ReplaceConverter(typeof(GraphObject), new CsvGraphConverter());
        // The header keys come from the layout's ExpandoObject in insertion order; NextRecordAsync
        // then ends the header line.
        csvWriter.WriteDynamicHeader(layout.Header);

        return csvWriter.NextRecordAsync();
    }

    public Task AddRowAsync(GraphObject item)
        => csvWriter
            .WriteRecordsAsync(ToRows(item));

    /// <summary>
    /// SelectMany is lazy, so each entity is expanded into rows only as the writer enumerates it.
    /// </summary>
    public Task AddRowsAsync(IEnumerable<GraphObject> items)
        => csvWriter
            .WriteRecordsAsync(items.SelectMany(a => ToRows(a)));

    public Task CompleteAsync()
    {
        Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The CSV writer is disposed before the text writer it writes into; setting both to null makes
    /// a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        csvWriter?.Dispose();
        csvWriter = null;

        textWriter?.Dispose();
        textWriter = null;
    }

    private CsvLayout BuildLayout(CsvReportConfig config)
    {
        var structuredType = schema.GetStructuredType(config.ObjectType);
        if (structuredType == null)
        {
            throw new BadRequestException();
        }

        var items = new List<CsvProperty>();
        var layout = new CsvLayout
        {
            Items = items,
            Header = new ExpandoObject()
        };

        foreach (string propName in config.Query.Selection)
        {
            // Matching is case-insensitive, and a missing config or expansion list counts as not
            // expanded.
            bool expanded = config
                ?.ExpandedProperties?
                .Contains(propName, StringComparer.OrdinalIgnoreCase) == true;
            var property = schema.GetProperty(structuredType, propName);
            if (property == null)
            {
                // When the type itself does not define the name, its hierarchy, abstract types
                // included, is searched and the first type defining it wins.
                var basePropTypeys = schema.GetTypeHierarchy(structuredType, includeAbstracts: true);
                if (basePropTypeys?.Any() == true)
                {
                    property = basePropTypeys
                        .Select(a => schema.GetProperty(a, propName))
                        .FirstOrDefault(p => p != null);
                }
            }

            CsvProperty col = property == null
                ? BuildUndefinedProperty(propName, config.ObjectType)
                : BuildProperty(property, expanded, config.ObjectType);
            // An unknown name that is neither a history column nor an annotated grid column is
            // skipped and gets no header.
            if (col == null)
            {
                continue;
            }

            // An expanded column contributes its children's headers instead of its own; TryAdd
            // keeps only the first of any duplicate display names.
            if (expanded && col.Children?.Any() == true)
            {
                col.Children
                    .ForEach(p => layout.Header.TryAdd(p.DisplayName, null));
            }
            else
            {
                layout.Header.TryAdd(col.DisplayName, null);
            }
            items.Add(col);
        }

        // Reached when every selected name was skipped.
        if (!layout.Items.Any())
        {
            throw new BadRequestException(Errors.Reporting_EmptyReportRequested);
        }

        return layout;
    }

    /// <summary>
    /// Example: flat columns A and B fill one root row; an expanded collection holding 3 items
    /// turns it into 3 rows, and a later expanded collection holding 2 items turns those into 6,
    /// one per combination.
    /// </summary>
    private IEnumerable<dynamic> ToRows(GraphObject entity)
    {
        ExpandoObject root = new();
        // Flat columns are written first so every expanded copy inherits their values.
        var flatColumns = layout.Items.Where(c => !c.Expanded);
        foreach (CsvProperty column in flatColumns)
        {
            object propValue = entity.Get(column.Name);
            object value = FormatValue(propValue, column);

            root.TrySetValue(column.DisplayName, value);
        }
        List<ExpandoObject> rows = new() { root };

        var expandenedColumns = layout.Items.Where(c => c.Expanded);
        foreach (CsvProperty column in expandenedColumns)
        {
            object propValue = entity.Get(column.Name);
            var graphItems = propValue as IEnumerable<GraphObject>;
            // An empty collection keeps the rows built so far, so the entity still writes its flat columns.
            if (graphItems != null)
            {
                var nextExpanded = new List<ExpandoObject>();
                foreach (GraphObject graphItem in graphItems)
                {
                    AppendExpanded(graphItem, column, nextExpanded);
                }
                // An empty collection leaves the rows unchanged.
                if (nextExpanded.Count > 0)
                {
                    rows = nextExpanded;
                }
                continue;
            }

            // A single object replaces the rows with copies carrying its values; a null value
            // leaves them unchanged.
            if (propValue is GraphObject single)
            {
                var nextExpanded = new List<ExpandoObject>();
                AppendExpanded(single, column, nextExpanded);
                rows = nextExpanded;
            }
        }

        void AppendExpanded(GraphObject graphItem, CsvProperty column, List<ExpandoObject> nextExpanded)
        {
            // Reads the enclosing rows variable, which is reassigned only after a column's items
            // are all processed, so each item of one column clones the same earlier rows.
            ExpandoObject[] expandedRows = rows
                .Select(c => c.Clone())
                .ToArray();
            nextExpanded.AddRange(expandedRows);

            // Child values are set on the clones only, leaving the earlier rows untouched for the
            // next item.
            foreach (CsvProperty childCol in column.Children)
            {
                expandedRows
                    .ForEach(c => c.TrySetValue(childCol.DisplayName, FormatValue(graphItem.Get(childCol.Name), childCol)));
            }
        }
            
        return rows;
    }

    private object FormatValue(object propValue, CsvProperty property)
    {
        // Byte values: 16 bytes become a Guid, more than 256 bytes become a placeholder message,
        // and anything else becomes spaced hex pairs, so bytes 0x0A and 0xFF give "0A FF".
        if (propValue is IEnumerable<byte> b)
        {
            byte[] bytes = propValue as byte[] ?? b.ToArray();
            if (bytes.Length == Marshal.SizeOf<Guid>())
            {
                propValue = new Guid(bytes);
            }
            else 
            if (bytes.Length > 256)
            {
                propValue = Messages.Reporting_BinaryValue;
            }
            else
            {
                propValue = BitConverter.ToString(bytes)
                    .Replace("-", " ");
            }
        }

        // A null value with a null decorator returns the decorator at once, skipping enum mapping
        // and the converter step.
        if(propValue == null && property?.NullValueDecorator != null)
        {
            return property?.NullValueDecorator;
        }

        // Enum values are mapped through the possible values loaded by BuildProperty; without them
        // the value passes through as is.
        if (property != null && property.Type?.IsEnum() == true)
        {
            if (property?.PossibleValues != null)
            {
                propValue = CsvEnumConverter.ConvertToString(propValue, property?.PossibleValues);
            }
        }

        csvWriter.Configuration.ReplaceDefaultConverter(propValue);

        return propValue;
    }

    /// <summary>
    /// Builds a column for a schema property and, for a structured type, one child column for each
    /// visible structural property, recursing with expansion turned off.
    /// </summary>
    private CsvProperty BuildProperty(IEdmProperty prop, bool expanded, string type, string namePrefix = null)
    {
        if (prop?.Type == null)
        {
            return null;
        }

        // Taking the element type lets a collection of structured items count as structured too.
        var structured = prop.Type.Definition.AsElementType() as IEdmStructuredType;
        var csvProperty = new CsvProperty
        {
            Name = prop.Name,
            DisplayName = GetPropertyName(type, prop.Name),
            Expanded = expanded && structured != null,
            Type = prop.Type,
            NullValueDecorator = annotationLookup.GetNullDecorator(type, prop.Name)
        };

        if (!StringExtension.IsEmpty(namePrefix))
        {
            // For example a prefix "Owner" and name "Name" give "Owner/Name".
            csvProperty.DisplayName = namePrefix + "/" + csvProperty.DisplayName;
        }

        if (prop.Type.IsEnum())
        {
            csvProperty.PossibleValues = annotationLookup.GetPossibleValues(type, prop.Name);
        }

        if (structured != null)
        {
            csvProperty.Children = new List<CsvProperty>();

            var props = schema.GetProperties(structured)
                .Where(p => p.PropertyKind == EdmPropertyKind.Structural
                    && !annotationLookup.IsHidden(structured, p.Name));

            // Only direct children of an expanded column get the parent's display name as a
            // prefix; deeper levels are built unexpanded and so get none.
            bool hasPrefix = expanded && structured != modifiedPropertyType;
            foreach (var p in props)
            {
                // Child display names are looked up against the structured type's full name, not
                // the report's object type.
                var childProperty = BuildProperty(p, false, structured.FullTypeName(),
                    hasPrefix ? csvProperty.DisplayName : null);
                if (childProperty != null)
                {
                    csvProperty.Children.Add(childProperty);
                }
            }

            // Columns of the modified-property type gain removed and added children after their
            // structural ones.
            if(structured == modifiedPropertyType)
            {
                csvProperty.Children
                    .Add(new CsvProperty
                    {
                        Name = "removed",
                        DisplayName = Messages.Reporting_RemovedValues
                    });

                csvProperty.Children
                    .Add(new CsvProperty
                    {
                        Name = "added",
                        DisplayName = Messages.Reporting_AddedValues
                    });
            }
        }

        return csvProperty;
    }

    /// <summary>
    /// Resolves a selected name the schema does not define: history added or removed names become
    /// plain columns, otherwise a matching grid-column annotation on the type is used, else null.
    /// </summary>
    private CsvProperty BuildUndefinedProperty(string propName, string type)
    {
        if (HistoryRecordProps.IsRemoved(propName)
            || HistoryRecordProps.IsAdded(propName))
        {
            return new CsvProperty
            {
                Name = propName,
                DisplayName = GetPropertyName(type, propName),
                Expanded = false
            };
        }

        var ga = annotationHelper.GetTypeAnnotation<IEnumerable<GraphObject>>(
                type, ShortTerms.GridColumns)?
            .FirstOrDefault(a => a.GetName().Is(propName));
        if (ga != null)
        {
            return new CsvProperty
            {
                Name = propName,
                DisplayName = ga.Get<string>("displayName", null) ?? GetPropertyName(null, propName),
                Expanded = false
            };
        }

        return null;
    }

    /// <summary>
    /// A display name annotated for the type wins; otherwise the name is beautified without its
    /// modified postfix, and history added or removed names get the matching label appended.
    /// </summary>
    private string GetPropertyName(string type, string name)
    {
        if (!string.IsNullOrEmpty(type))
        {
            string dispName = annotationHelper.GetDisplayName(type, name);
            if (!string.IsNullOrEmpty(dispName))
            {
                return dispName;
            }
        }

        string beautyName = DisplayNameHelper.Beautify(HistoryRecordProps.RemoveModifiedPostfix(name), false);
        if (HistoryRecordProps.IsAdded(name))
        {
            return beautyName + " " + Messages.Reporting_AddedValues;
        }
        if (HistoryRecordProps.IsRemoved(name))
        {
            return beautyName + " " + Messages.Reporting_RemovedValues;
        }
        return beautyName;
    }
    #endregion
}
