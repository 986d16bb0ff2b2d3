/*
 * Renders the summary section of an HTML report. A caption row holds the summary name, followed by
 * a table with one header per property and one row per entity, all inside one row spanning the
 * report's column count. When links are enabled, the first property that is not severity links
 * each entity to the anchor that GroupHeader puts on its caption row. The markup is built on the
 * first ToString call and cached in result.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Reporting.Reports.Html;

internal class SummaryTable
{
    private readonly HtmlLayout reportLayout;
    private readonly HtmlReportSummary summaryLayout;
    private readonly IHtmlFormatter htmlFormatter;
    private readonly IEnumerable<GraphObject> entities;
    private HtmlPart result = new HtmlPart();

    public SummaryTable(IEnumerable<GraphObject> entities, HtmlReportSummary summaryLayout, HtmlLayout reportLayout, IHtmlFormatter htmlFormatter)
    {
        EnsureThat.EnsureArg.IsNotNull(htmlFormatter, nameof(htmlFormatter));

        this.htmlFormatter = htmlFormatter;
        this.entities = entities;
        this.reportLayout = reportLayout;
        this.summaryLayout = summaryLayout;
    }

    public override string ToString()
    {
        if (result.NotEmpty)
        {
            return result;
        }

        FormatCaption(summaryLayout.Config.Name, result);

        var html = new HtmlPart()
            .BeginTable("summary")
            .BeginRow();

        foreach (var property in summaryLayout.Properties)
        {
            // With severity icons on, severity properties get no header, yet their data cells are
            // still written below. The merged property's two-column header keeps the columns
            // aligned. Example: with Severity, a merged Title and Count, there are two headers
            // covering 3 columns and 3 cells per row.
            if (summaryLayout.Config.AddSeverityIcon && property.IsSeverity)
            {
                continue;
            }

            var colSpan = property.IsSeverityMerged ? 2 : 1;
            _ = html.AddHeader(property.DisplayName, colSpan, 1, "summary");
        }

        _ = html.CloseRow();

        // Null when links are off, so no cell gets an anchor.
        var linkProperty = summaryLayout.Config.GenerateLinks ? summaryLayout.Properties.FirstOrDefault(a => !a.IsSeverity) : null;
        foreach (var entity in entities)
        {
            html.BeginRow();
            foreach (var property in summaryLayout.Properties)
            {
                var value = entity.Get(property.Name);
                var htmlvalue = htmlFormatter.FormatValue(value, property, 0, property.Type);

                string? link = null;
                if (linkProperty == property)
                {
                    link = entity.GetId();
                }

                if (!link.IsEmpty())
                {
                    // The formatted value is wrapped rather than replaced, so the link text is the
                    // cell's normal content.
                    htmlvalue = $"<a href=\"#{link}\">{htmlvalue}</a>";
                }

                // Severity cells with icons on get spncol; otherwise Int32 and Int64 properties
                // get number, and every other cell gets no class.
                string? css = null;
                if (property.IsSeverity && summaryLayout.Config.AddSeverityIcon)
                {
                    css = "spncol";
                }
                else if (numberTypes.Contains(property.Type!))
                {
                    css = "number";
                }

                _ = html.AddData(htmlvalue, css: css);
            }

            _ = html.CloseRow();
        }

        _ = html.CloseTable();
        _ = result.BeginRow().AddData(html, this.reportLayout.ColumnCount).CloseRow();

        return result;
    }

    private void FormatCaption(string name, HtmlPart html)
    {
        var value = htmlFormatter.FormatValue(name, null);
        html.BeginRow()
            .AddHeader(value, reportLayout.ColumnCount, 1, "group")
            .CloseRow();
    }

    private static HashSet<IEdmType?> GetNumberTypes()
    {
        return new HashSet<IEdmType?> { EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Int32), EdmCoreModel.Instance.GetPrimitiveType(EdmPrimitiveTypeKind.Int64) };
    }

    /// <summary>
    /// Shared by all instances; it matches properties whose Type is the core model's Int32 or Int64
    /// primitive type.
    /// </summary>
    private static HashSet<IEdmType?> numberTypes = GetNumberTypes();
}
