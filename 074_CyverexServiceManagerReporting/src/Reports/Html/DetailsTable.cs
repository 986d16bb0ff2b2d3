/*
 * Renders a nested property's values for a set of graph objects as an HTML fragment, in one of two
 * layouts. A grid with one column per child property and one row per record is used when at least
 * one child property is set on some record and there are several records or the column type is a
 * collection. Otherwise each record's whole value is formatted through the column type under a
 * single header. The markup is built on the first ToString call and cached in content.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Reporting.Reports.Html;

internal class DetailsTable
{
    private readonly HtmlProperty column;
    private readonly IHtmlFormatter htmlFormatter;
    private readonly IAnnotationLookup annotationLookup;
    private readonly ISchema schema;
    private readonly IEnumerable<GraphObject> collection;
    /// <summary>
    /// Cached markup; it stays empty until ToString builds it.
    /// </summary>
    private HtmlPart content = new HtmlPart();

    public DetailsTable(HtmlProperty column, IEnumerable<GraphObject> collection, IHtmlFormatter htmlFormatter, ISchema schema, IAnnotationLookup annotationLookup)
    {
        EnsureThat.EnsureArg.IsNotNull(htmlFormatter, nameof(htmlFormatter));
        this.htmlFormatter = htmlFormatter;
        this.annotationLookup = annotationLookup;
        this.collection = collection;
        this.column = column;
        this.schema = schema;
    }

    public static implicit operator string(DetailsTable p)
    {
        return p.ToString();
    }

    public override string ToString()
    {
        // A null or empty collection returns the empty buffer and caches nothing, so the check
        // runs again on every call.
        if (content.NotEmpty || collection == null || !collection.Any())
        {
            return content;
        }

        // Children visible on the UI are preferred; if none are, all children are used rather than
        // showing nothing.
        var propsToReport = column.Children.Where(a => a.VisibleOnUI);
        if (!propsToReport.Any())
        {
            propsToReport = column.Children;
        }

        var isArray = column.Type?.TypeKind == EdmTypeKind.Collection;
        // remove properties that aren't set
        propsToReport = propsToReport.Where(p => collection.Any(g => g.IsValueSet(p.Name)));

        // Example: a single record of a non-collection type gets the expanded view even when its
        // properties are set, while two records, or one record of a collection type, get the grid.
        if (!propsToReport.Any() || (collection.Count() == 1 && !isArray))
        {
            content = CreateExpandedTable();
        }
        else
        {
            content = CreateGenericTable(propsToReport);
        }

        return content;
    }

    private HtmlPart CreateGenericTable(IEnumerable<HtmlProperty> propsToReport)
    {
        var result = new HtmlPart();

        // The caption is formatted with no property context.
        var colHeader = htmlFormatter.FormatValue(column.DisplayName, null);

        result
           .BeginTable("nested")
           .BeginRow()
           .AddHeader(colHeader, rowSpan: 1, css: "group")
           .CloseRow();

        result
           .BeginTable("nested modprop")
           .BeginRow();
        foreach (var property in propsToReport)
        {
            result.AddHeader(property.DisplayName, css: htmlFormatter.GetStyleClass("nested", property.Class), rowSpan: 1);
        }

        result.CloseRow();

        foreach (var record in collection)
        {
            result.BeginRow();
            foreach (var property in propsToReport)
            {
                // Each cell is formatted with its property descriptor so that formatting specific
                // to the property applies.
                var value = record.Get(property.Name);
                var htmlvalue = htmlFormatter.FormatValue(value, property, 0, null);
                result.AddData(htmlvalue);
            }

            result.CloseRow();
        }

        result.CloseTable();
        return result;
    }

    private HtmlPart CreateExpandedTable()
    {
        var result = new HtmlPart();

        // Add Header
        result
           .BeginTable("nested")
           .BeginRow()
           .AddHeader(column.DisplayName, css: htmlFormatter.GetStyleClass("nested", column.Class))
           .CloseRow();

        var valueStr = string.Empty;
        foreach (var record in collection)
        {
            // Each record is formatted as a whole through the column type, and the results are
            // joined into one cell with no separator.
            var htmlvalue = htmlFormatter.FormatValue(record, column.Type);
            valueStr += htmlvalue;
        }

        result
            .BeginRow()
            .AddData(valueStr, rowSpan: 1, css: "nopad")
            .CloseRow();

        result.CloseTable();
        return result;
    }
}
