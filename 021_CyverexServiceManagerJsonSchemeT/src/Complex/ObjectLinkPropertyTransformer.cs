/*
 * Converts a property of the soft-link graph type into an ObjectLink form field. Convert unpacks
 * the description, then copies name, label, read-only flag and tooltip from the common properties.
 * It takes the null-value decorator and the formatter from the decorator info.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using AutoMapper;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Complex;

/// <summary>
/// Keyed by this graph type name in the non-collection map; the "*" key is a separate entry.
/// </summary>
[GraphType("cyverex.graph.softLink", false)]
internal class ObjectLinkPropertyTransformer : PropertyTransformer
{
    public ObjectLinkPropertyTransformer(ISchemeRequestContext context, IMapper mapper)
        : base(context, mapper)
    {
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        (var commonProperties, var decoratorsInfo, var collectionProperties,
            var edmType) = properyDescriptions;
        (
            var name,
            var showCaption,
            var readOnly,
            var required,
            var hiddenIfEmpty,
            var isCollection,
            var tooltip,
            var placeholder,
            var isDeprecated,
            var selection,
            var possibleValues,
            var queryPickerAnnotation
            ) = commonProperties;

        // With no decorator info, both NullValueDecorator and the formatter mapping get null as
        // input; the formatter goes through the AutoMapper profile to a nullable Formatters value.
        var objectLink = new ObjectLink()
        {
            Name = name,
            Label = StringUtils.MakeLabel(showCaption, name, context.IsAdminUI),
            ReadOnly = readOnly,
            Tooltip = tooltip,
            NullValueDecorator = decoratorsInfo?.NullValueDecorator,
            Formatter = mapper.Map<Formatters?>(decoratorsInfo?.Formatter)
        };

        return objectLink;
    }
}
