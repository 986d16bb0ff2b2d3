/*
 * Converts a graph-typed property into an in-place schedule form field. Convert unpacks the
 * description and its common properties, then copies name, read-only flag, tooltip and a label
 * onto the field; the label is built from caption, name and the admin-UI flag of the request
 * context.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using AutoMapper;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.UserControls.Jobs;


namespace Cyverex.ServiceManager.JsonScheme.Transformers.Complex;

/// <summary>
/// Registered under the "*" graph key in the non-collection map, because IsCollection is false.
/// </summary>
[GraphType("*", false)]
internal class ComplexPropertyTransformer : PropertyTransformer
{
    private readonly IPropertyTransformerFactory _ptf;

    public ComplexPropertyTransformer(ISchemeRequestContext context,
        IPropertyTransformerFactory ptf, IMapper mapper)
        : base(context, mapper)
    {
        _ptf = ptf;
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        (var commonProperties, var decoratorsInfo, var collectionProperties, var edmType) = properyDescriptions;
        (var name,
            var caption,
            var readOnly,
            var required,
            var hiddenIfEmpty,
            var isCollection,
            var tooltip,
            var placeholder,
            var isDeprecated,
            var selection,
            var possibleValues,
            var queryPickerAnnotation) = commonProperties;
        // Only these four members are set; every other member of the field keeps its default.
        var inplaceSchedule = new InplaceSchedule
        {
            Name = name,
            Label = StringUtils.MakeLabel(caption, name, context.IsAdminUI),
            ReadOnly = readOnly,
            Tooltip = tooltip
        };

        return inplaceSchedule;
    }
}
