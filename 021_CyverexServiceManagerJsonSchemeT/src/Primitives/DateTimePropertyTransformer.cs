/*
 * Turns Date and DateTimeOffset properties into either read-only date-time text or an editable
 * picker with both date and time parts. The choice rests on the third common-property component.
 * When it is true, the base ToReadonly builds text with a fixed DateTime formatter. Otherwise a
 * DateTimeBox is built with separate required and format messages for its date part and its time
 * part.
 */
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Primitives;

[EdmPrimitiveType(EdmPrimitiveTypeKind.Date)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.DateTimeOffset)]
internal class DateTimePropertyTransformer : PropertyTransformer
{
    public DateTimePropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper) { }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (Name, label, disabled, required, _, tooltip, _, placeHolder, _, _, defaultValue, _) = properyDescriptions.CommonProperties;

        // A null or false value falls through to the editable picker. The read-only branch ignores
        // the descriptor's own decorators and supplies its own formatter with no null-value
        // decorator.
        if (disabled is true)
        {
            FormattersInfo? readOnlyFormatter = FormattersInfo.DateTime;
            return ToReadonly(properyDescriptions.CommonProperties, new DecoratorsInfo(readOnlyFormatter, null));
        }

        // Only reached when disabled is false or null, so Disabled on the picker is never true.
        var datePicker = new DateTimeBox {
            Label = label,
            Name = Name,
            ShowDate = true,
            ShowTime = true,
            Required = required,
            Tooltip = tooltip,
            PlaceHolder = placeHolder,
            DefaultValue = defaultValue,
            Disabled = disabled,
            DateValidation = new() {
                Errors = new() {
                    Required = Strings.Strings.FieldRequired,
                    Pattern = Strings.Strings.InvalidDateFormat
                }
            },
            TimeValidation = new() {
                Errors = new() {
                    Required = Strings.Strings.FieldRequired,
                    Pattern = Strings.Strings.InvalidTimeFormat
                }
            }
        };

        return datePicker;
    }
}
