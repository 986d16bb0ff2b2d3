/*
 * Turns an enum-collection property description into a multi-checkbox form field. Convert reads
 * only the common properties of the description and copies them onto a MultiCheckbox, whose
 * choices come from the possible values.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using AutoMapper;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Collections;

/// <summary>
/// Marks the class for the Enum kind of collection types; the transformer scan in the DI setup
/// reads type attributes like this one to build its catalog.
/// </summary>
[EdmCollectionType(EdmTypeKind.Enum)]
internal class EnumCollectionPropertyTransformer : PropertyTransformer
{
    /// <summary>
    /// Component type string written to every field this class produces.
    /// </summary>
    private const string ComponentType = "mv.checkbox";

    public EnumCollectionPropertyTransformer(ISchemeRequestContext context, IMapper mapper)
        : base(context, mapper)
    {
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        (
            var name,
            var caption,
            var readOnly,
            var required,
            var hiddenIfEmpty,
            var isCollection,
            var tooltip,
            var placeholder,
            var isDeprecated,
            var possibleValues,
            var defaultValue,
            var queryPickerAnnotation
            ) = properyDescriptions.CommonProperties;
        // PossibleValues stays null when either the possible values or their Items are null;
        // otherwise each item becomes one PossibleValue with the same name and value, in the same
        // order.
        var formField = new MultiCheckbox
        {
            Name = name,
            Label = StringUtils.MakeLabel(caption, name, context.IsAdminUI),
            ReadOnly = readOnly,
            Tooltip = tooltip,
            PlaceHolder = placeholder,
            Required = required,
            HideWhenEmpty = hiddenIfEmpty,
            PossibleValues = possibleValues?.Items?.Select(v => new PossibleValue(v.Name, v.Value)).ToArray(),
            Type = ComponentType
        };

        return formField;
    }
}
