/*
 * Builds an editable text field for String and Guid properties. It carries over the common
 * properties and maps the formatter info to the form's Formatters type through AutoMapper.
 * Confidential properties get autocomplete turned off and are flagged as confidential. The numeric
 * transformer derives from this class and post-processes the field returned here.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Primitives;

[EdmPrimitiveType(EdmPrimitiveTypeKind.String)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Guid)]
internal class StringPropertyTransformer : PropertyTransformer
{
    public StringPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper) { }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        bool isConfidential = false;
        var (properties, decorators, _, _) = properyDescriptions;
        var (Name, label, readOnly, required, hideWhenEmpty, tooltip, pattern, placeholder, confidential, _, value, _) = properties;
        var (formatters, nullValueDecorator) = decorators;

        // Only an explicit true marks the field confidential; null and false both leave
        // autocomplete on and IsConfidential unset.
        if (confidential is true) {
            isConfidential = true;
        }

        // The label passes through MakeLabel with the request's admin-UI flag, whereas the date
        // picker uses the raw label.
        var textField = new TextField {
            Name = Name,
            Required = required,
            HideWhenEmpty = hideWhenEmpty,
            Label = StringUtils.MakeLabel(label, Name, context.IsAdminUI),
            ReadOnly = readOnly,
            Autocomplete = isConfidential ? Autocomplete.Off : Autocomplete.On,
            Errors = new() {
                Required = Strings.Strings.FieldRequired
            },
            Tooltip = tooltip,
            Pattern = pattern,
            PlaceHolder = placeholder,
            Formatter = mapper.Map<Formatters?>(formatters),
            NullValueDecorator = nullValueDecorator,
            Value = value
        };

        if (isConfidential)
        {
            textField.IsConfidential = true;
        }

        return textField;
    }
}
