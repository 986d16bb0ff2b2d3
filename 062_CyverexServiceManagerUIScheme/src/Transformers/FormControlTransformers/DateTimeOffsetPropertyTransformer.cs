/*
 * Builds the form control for an Edm DateTimeOffset property after normalizing the value to a UTC
 * DateTime. As with plain dates, editable properties get a date-and-time picker and explicitly
 * read-only ones get a disabled "date" text field. Unlike that case, an empty editable value is
 * prefilled with the current UTC time.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class DateTimeOffsetPropertyTransformer : PrimitivePropertyTransformer
{
    public DateTimeOffsetPropertyTransformer() : base(new[] { EdmPrimitiveTypeKind.DateTimeOffset })
    {
    }

    public override UIComponent Create(IUISchemeContext context, string name, string displayName,
        EdmPrimitiveTypeKind primitiveKind, bool isRequired, bool? isReadonly, bool hideLabel, bool? isConfidential,
        string tooltip, string placeholder, string pattern, object propertyValue)
    {
        // A DateTimeOffset is converted to UTC, so 10:00 at +02:00 becomes 08:00. A boxed DateTime
        // passes through unchanged, and anything else gives null.
        var value = (propertyValue as DateTimeOffset?)?.UtcDateTime ??
                    propertyValue as DateTime?;
        var label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name);

        // In the picker branch a null value falls back to DateTime.UtcNow, so an empty editable
        // field starts at the current time. The read-only text field keeps null and shows nothing.
        UIComponent component = isReadonly != true
            ? new DateTimePicker
            {
                Id = context.GetId(name),
                Label = label,
                ShowDate = true,
                ShowTime = true,
                Required = isRequired,
                Disabled = isReadonly,
                DateValidation = new Validation
                {
                    Errors = new ValidationErrors
                    {
                        Required = Strings.FieldRequired,
                        Pattern = Strings.InvalidDateFormat
                    }
                },
                TimeValidation = new Validation
                {
                    Errors = new ValidationErrors
                    {
                        Required = Strings.FieldRequired,
                        Pattern = Strings.InvalidTimeFormat
                    }
                },
                Value = value ?? DateTime.UtcNow,
                ModelProperty = isReadonly != true
                    ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                    : null
            }
            : new TextField
            {
                Required = isReadonly != true && isRequired,
                Id = context.GetId(name),
                Type = "date",
                Label = label,
                Disabled = isReadonly,
                Errors = new ValidationErrors
                {
                    Required = Strings.FieldRequired
                },
                Value = value,
                ModelProperty = isReadonly != true
                    ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                    : null
            };

        // As with dates, the picker branch always binds to the model path, and the read-only
        // branch is never required and never bound.
        return component;
    }
}
