/*
 * Renders a collection of OData strings as a multi-value text field. Name, label, pattern,
 * placeholder and flags come from the common property description. A localized add-value title is
 * added for the button.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Collections;

[EdmPrimitiveCollectionType(EdmPrimitiveTypeKind.String)]
internal class StringCollectionPropertyTransformer : PropertyTransformer
{
    /// <summary>
    /// Fixed component type set on every field this transformer emits.
    /// </summary>
    private const string ComponentType = "mv.text";

    public StringCollectionPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper)
    {
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (commonProperties, _, _, _) = properyDescriptions;
        // Unlike the object collection, this also reads the regex and placeholder positions, which
        // become Pattern and PlaceHolder.
        var (name, displayName, isReadOnly, isRequired, hideWhenEmpty, tooltip, regex, placeholder, _, _, _, _) =
            commonProperties;

        var result = new MultiValue
        {
            Name = name,
            Label = StringUtils.MakeLabel(displayName, name, context.IsAdminUI),
            ReadOnly = isReadOnly,
            Tooltip = tooltip,
            Pattern = regex,
            PlaceHolder = placeholder,
            Required = isRequired,
            HideWhenEmpty = hideWhenEmpty,
            AddButtonTitle = Strings.Strings.AddValue,
            Type = ComponentType
        };

        return result;
    }
}
