/*
 * Builds the HTML header block for one report group from a single entity. The first group item
 * becomes a caption row spanning every report column. Any remaining items go into a nested table,
 * one label row and one value row per property, placed in a single full-width data cell below the
 * caption. The markup is built on the first ToString call and kept in one shared HtmlPart.
 */
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Reporting.Reports.Html;

internal class GroupHeader
{
    private readonly HtmlLayout reportLayout;
    private readonly IHtmlFormatter htmlFormatter;
    private readonly GraphObject entity;
    /// <summary>
    /// Holds the built markup; once it is non-empty, ToString returns it again without rebuilding.
    /// </summary>
    private HtmlPart result = new HtmlPart();

    public GroupHeader(GraphObject entity, HtmlLayout reportLayout, IHtmlFormatter htmlFormatter)
    {
        EnsureThat.EnsureArg.IsNotNull(htmlFormatter, nameof(htmlFormatter));

        this.htmlFormatter = htmlFormatter;
        this.entity = entity;
        this.reportLayout = reportLayout;
    }

    public override string ToString()
    {
        var group = reportLayout.Group;
        // With no group or no group items, nothing is appended and the result is returned empty.
        if (result.NotEmpty || group == null || !group.Items.Any())
        {
            return result;
        }

        var captionProp = group.Items.First();
        FormatCaption(entity, captionProp, result);

        var propsToReport = group.Items.Skip(1);
        if (propsToReport.Any())
        {
            var detailResult = new HtmlPart();
            detailResult.BeginTable("nested");

            foreach (var prop in propsToReport)
            {
                FormatProperty(entity, prop, detailResult);
            }

            detailResult.CloseTable();
            _ = result
                .BeginRow()
                .AddData(detailResult, this.reportLayout.ColumnCount)
                .CloseRow();
        }

        return result;
    }

    private void FormatCaption(GraphObject entity, HtmlProperty captionProp, HtmlPart html)
    {
        var value = entity.Get(captionProp.Name);
        var htmlvalue = htmlFormatter.FormatValue(value, captionProp.Type);

        string? link = null;
        // The caption row gets the entity id as its HTML id only when at least one summary config
        // asks for links.
        if (reportLayout.Summary?.Any(a => a.Config.GenerateLinks) == true)
        {
            link = entity.GetId();
        }

        html.BeginRow(id: link)
            .AddHeader(htmlvalue, reportLayout.ColumnCount, 1, "groupPropName")
            .CloseRow();
    }

    private void FormatProperty(GraphObject entity, HtmlProperty prop, HtmlPart html)
    {
        var value = entity.Get(prop.Name);
        // A null value skips the property entirely, so no label row is written either.
        if (value == null)
        {
            return;
        }

        _ = html.BeginRow()
            .AddData(prop.DisplayName, 1, 1, "groupPropName")
            .CloseRow();

        if (prop?.IsCategories == true)
        {
            if (value is IEnumerable<objectCategory> categories)
            {
                // Entries are grouped by name and duplicate values are dropped, so entries (A,x),
                // (A,x) and (A,y) give one row "A: x, y".
                foreach (var categoryGroup in categories.GroupBy(a => a.name))
                {
                    var categoryValues = string.Join(", ", categoryGroup.Select(a => a.value).Distinct());
                    var content = System.Net.WebUtility.HtmlEncode(categoryGroup.Key + ": " + categoryValues);
                    _ = html.BeginRow()
                .AddData(content)
                .CloseRow();
                }

                return;
            }
        }

        // Non-category properties, and category properties whose value is not a category sequence,
        // are rendered by the formatter.
        _ = html.BeginRow();
        _ = html.Add(htmlFormatter.FormatCell(value, prop));
        _ = html.CloseRow();
    }
}
