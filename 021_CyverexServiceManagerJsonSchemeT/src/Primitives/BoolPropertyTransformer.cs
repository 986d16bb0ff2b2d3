/*
 * Turns a boolean property description into a checkbox form field, taking only the name, label,
 * read-only flag and tooltip from the common properties.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Primitives;

[EdmPrimitiveType(EdmPrimitiveTypeKind.Boolean)]
internal class BoolPropertyTransformer : PropertyTransformer
{
    public BoolPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper) { }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (Name, label, readOnly, _, _, tooltip, _, _, _, _, _, _) = properyDescriptions.CommonProperties;

        var checkBox = new Checkbox {
            Name = Name,
            Label = StringUtils.MakeLabel(label, Name, context.IsAdminUI),
            ReadOnly = readOnly,
            Tooltip = tooltip
        };

        return checkBox;
    }
}
