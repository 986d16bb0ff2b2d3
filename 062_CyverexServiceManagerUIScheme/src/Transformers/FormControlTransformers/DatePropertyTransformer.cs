/*
 * Builds the form control for an Edm Date property. Editable properties get a date-and-time picker
 * that carries required and format messages for both its date and time parts. A property marked
 * read-only with an explicit true gets a disabled text field of type "date" instead. Both branches
 * take the id from the context and the label from the shared base helper.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class DatePropertyTransformer : PrimitivePropertyTransformer
{
    public DatePropertyTransformer() : base(new[] { EdmPrimitiveTypeKind.Date })
    {
    }

    public override UIComponent Create(IUISchemeContext context, string name, string displayName,
        EdmPrimitiveTypeKind primitiveKind, bool isRequired, bool? isReadonly, bool hideLabel, bool? isConfidential,
        string tooltip, string placeholder, string pattern, object propertyValue)
    {
        // Only a boxed DateTime survives this cast. Any other type, including null, gives null,
        // and the control starts empty.
        var value = propertyValue as DateTime?;
        // The label is null when hideLabel is set. Otherwise it is the display name, with the raw
        // name appended when form annotations are off.
        var label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name);

        // The branch is chosen once here, so the inner isReadonly checks are settled by it. In the
        // picker branch the model path is always set. In the text-field branch the field is never
        // required and never bound to the model.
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
                Value = value,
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

        // The caller receives either a DateTimePicker or a TextField, typed only as UIComponent.
        return component;
    }
}
