/*
 * Renders an entity's modified properties as a nested HTML table with columns for the property
 * name, removed values and added values. Each property is looked up on the entity's nested type if
 * it has one, otherwise on its object type. Properties that the annotation lookup marks hidden are
 * skipped, and enum-typed properties get their possible values for the formatter. The constructor
 * needs at least one modified property, and the markup is built on the first ToString call and
 * cached.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Reporting.Reports.Html;

internal class ModifiedProperyTable
{
    private readonly modifiedProperty[] modifiedProperties;
    private readonly IHtmlFormatter htmlFormatter;
    private readonly IAnnotationLookup annotationLookup;
    private readonly ISchema schema;
    private readonly GraphObject entity;
    private HtmlPart result = new HtmlPart();

    public ModifiedProperyTable(GraphObject entity, modifiedProperty[] modifiedProperties, IHtmlFormatter htmlFormatter, ISchema schema, IAnnotationLookup annotationLookup)
    {
        // EnsureThat throws for a null or empty array, so the table always has at least its
        // header.
        EnsureThat.EnsureArg.HasItems(modifiedProperties, nameof(modifiedProperties));
        EnsureThat.EnsureArg.IsNotNull(htmlFormatter, nameof(htmlFormatter));

        this.modifiedProperties = modifiedProperties;
        this.htmlFormatter = htmlFormatter;
        this.annotationLookup = annotationLookup;
        this.entity = entity;
        this.schema = schema;
    }

    public static implicit operator string(ModifiedProperyTable p)
    {
        return p.ToString();
    }

    public override string ToString()
    {
        if (result.NotEmpty)
        {
            return result;
        }

        // The removed and added headers span two columns to match the colSpan of 2 on their data
        // cells in FormatProperty.
        result
            .BeginTable("nested modprop")
            .BeginRow()
            .AddHeader(Messages.Reporting_ModifiedProperty, 1, 1)
            .AddHeader(Messages.Reporting_RemovedValues, 2, 1)
            .AddHeader(Messages.Reporting_AddedValues, 2, 1)
            .CloseRow();

        // The nested type wins over the object type when both exist.
        var type = entity.GetNestedType() ?? entity.GetObjectType();
        var typeInfo = schema.GetStructuredType(type);
        foreach (var mp in modifiedProperties)
        {
            if (annotationLookup.IsHidden(typeInfo, mp.name))
            {
                continue;
            }

            // A property the schema doesn't know leaves Type null but still gets a row.
            var definition = schema.GetProperty(typeInfo, mp.name)?.Type?.Definition;
            var htmlProperty = new HtmlProperty
            {
                Name = mp.name,
                ObjectType = type,
                DisplayName = mp.displayName,
                Type = definition,
            };

            // Possible values are fetched only for enum element types, and only when a type name
            // is present.
            if (!type.IsEmpty() && definition.AsElementType()?.TypeKind == Microsoft.OData.Edm.EdmTypeKind.Enum)
            {
                htmlProperty.PossibleValues = annotationLookup.GetPossibleValues(type, mp.name);
            }

            FormatProperty(mp, htmlProperty);
        }

        result.CloseTable();

        return result;
    }

    private void FormatProperty(modifiedProperty property, HtmlProperty htmlProperty)
    {
        // Both sides are formatted with the same descriptor and type, so removed and added values
        // render the same way.
        _ = result.BeginRow()
            .AddData(property.displayName)
            .AddData(htmlFormatter.FormatValue(property.removed, htmlProperty, 0, htmlProperty.Type), 2, 1)
            .AddData(htmlFormatter.FormatValue(property.added, htmlProperty, 0, htmlProperty.Type), 2, 1)
            .CloseRow();
    }
}
