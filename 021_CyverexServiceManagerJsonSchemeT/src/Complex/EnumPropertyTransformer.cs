/*
 * Turns an OData enum property into a dropdown form field. The EdmType attribute marks the class
 * as the non-collection transformer for the Enum type kind, which the registration scan records in
 * the transformer catalog. Convert unpacks the property descriptions and asks the injected enum
 * helper for the enum's members, passing the allowed values. It turns each member into a dropdown
 * option and fills the dropdown's label, flags and formatter from the common properties and
 * decorators.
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

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Complex;

/// <summary>
/// With the collection flag false, the registration scan files this class under the key "Enum" in
/// the non-collection map.
/// </summary>
[EdmType(EdmTypeKind.Enum, false)]
internal class EnumPropertyTransformer : PropertyTransformer
{
    private readonly IEnumTypeHelper _enumTypeConverter;

    public EnumPropertyTransformer(ISchemeRequestContext context,
        IEnumTypeHelper converter, IMapper mapper)
        : base(context, mapper)
    {
        _enumTypeConverter = converter;
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        (CommonProperties commonProperties, DecoratorsInfo decoratorsInfo, CollectionProperties collectionProperties,
            IEdmType edmType) = properyDescriptions;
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
            ) = commonProperties;

        // The cast yields null when the property's type is not an enum.
        var edmEnumType = edmType as IEdmEnumType;
        _enumTypeConverter.GetValues(edmEnumType, possibleValues);
        // The dropdown options come from these members alone. With no members, All is true, so the
        // DisplayValue branch runs and the options are an empty array.
        var enumValues = _enumTypeConverter.GetMembers(edmEnumType, possibleValues);
        // If any member lacks a display value, the member name is used and turned into a display
        // name; only if every member has one is each member's DisplayValue read.
        var di = !enumValues.All(a => a.DisplayValue != null)
            ? enumValues?.Select(m => new DropdownOption()
            {
                Key = m.Name,
                Text = m.Name.ToDisplayName(),
                Value = m.Value
            })
            : enumValues.Select(em => new DropdownOption()
            {
                Key = em.Name,
                Text = em.DisplayValue.Name,
                Value = em.DisplayValue.Value
            }).ToArray();
        // The label is built from the caption and name, and also depends on whether the request
        // comes from the admin UI. Formatter is the AutoMapper result for the decorator's
        // formatter, and the source is null when no decorator info is present.
        var dropdown = new DropDown()
        {
            Name = name,
            Label = StringUtils.MakeLabel(caption, name, context.IsAdminUI),
            ReadOnly = readOnly,
            Tooltip = tooltip,
            PlaceHolder = placeholder,
            Required = required,
            Options = di,
            Formatter = mapper.Map<Formatters?>(decoratorsInfo?.Formatter)
        };
        return dropdown;
    }
}
