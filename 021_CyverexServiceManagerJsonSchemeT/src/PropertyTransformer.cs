/*
 * Base form-field transformer: Transform is the public entry point and Convert is the per-type
 * hook that subclasses override. A property with a picker becomes a picker whatever the subclass,
 * because Transform checks for it before calling Convert. ToReadonly builds read-only text for the
 * default Convert and the read-only subclasses, sharing label, tooltip and decorator handling.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Helpers;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class PropertyTransformer : IPropertyTransformer
{
    protected readonly ISchemeRequestContext context;
    protected readonly IMapper mapper;

    public PropertyTransformer(ISchemeRequestContext context, IMapper mapper)
    {
        this.context = context;
        this.mapper = mapper;
    }

    public FormField Transform(PropertyDescriptions properyDescriptions)
    {
        var (properties, _, _, type) = properyDescriptions;

        // The picker receives the property type's full name, the name, label, required flag,
        // tooltip and value, plus a fixed 20.
        if (properties.Picker is not null)
        {
            var (name, label, _, required, _, tooltip, _, _, _, _, value, _) = properties;

            return properties.Picker.ToPicker(
                type.FullTypeName(),
                name,
                label,
                required,
                tooltip,
                value,
                20
            );
        }

        return Convert(properyDescriptions);
    }

    protected virtual FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (properties, decorators, _, type) = properyDescriptions;

        var text = ToReadonly(properties, decorators);
        // Fallback for types without a dedicated transformer. It shows the type name with a
        // suffix, e.g. Edm.Geography(to be implemented), and clears the formatter so this text is
        // shown as is.
        text.Value = type.FullTypeName() + "(to be implemented)";
        text.Formatter = null;

        return text;
    }

    protected Text ToReadonly(CommonProperties properties, DecoratorsInfo decorators)
    {
        var (Name, label, _, _, _, tooltip, _, _, _, _, _, _) = properties;
        var (formatters, nullValueDecorator) = decorators;

        return new() {
            Label = label ?? StringUtils.ToDisplayName(Name),
            Tooltip = tooltip,
            Name = Name,
            Formatter = mapper.Map<Formatters?>(formatters),
            NullValueDecorator = nullValueDecorator
        };
    }

}
