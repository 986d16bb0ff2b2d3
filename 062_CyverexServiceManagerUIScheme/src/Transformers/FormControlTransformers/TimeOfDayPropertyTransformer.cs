/*
 * Builds the form control for an OData TimeOfDay property. An editable property becomes a
 * time-only DateTimePicker bound to the camel-cased model path; a read-only one becomes a disabled
 * text field that shows the time as a string and has no model binding.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers
{
    public class TimeOfDayPropertyTransformer : PrimitivePropertyTransformer
    {
        /// <summary>
        /// Passes only the TimeOfDay primitive kind to the base class.
        /// </summary>
        public TimeOfDayPropertyTransformer()
            : base(new[] { EdmPrimitiveTypeKind.TimeOfDay })
        {
        }

        public override UIComponent Create(
            IUISchemeContext context,
            string name,
            string displayName,
            EdmPrimitiveTypeKind primitiveKind,
            bool isRequired,
            bool? isReadonly,
            bool hideLabel,
            bool? isConfidential,
            string tooltip,
            string placeholder,
            string pattern,
            object propertyValue)
        {
            // The as-cast gives null when the value is null or is not a TimeOfDay, so both cases
            // produce an empty control.
            var value = propertyValue as TimeOfDay?;
            var label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name);
            // A null isReadonly counts as editable; only an explicit true takes the text-field
            // branch.
            if (isReadonly != true)
            {
                // The picker needs a DateTime, so the TimeOfDay ticks are placed on the minimum
                // date, e.g. 14:30 becomes 0001-01-01 14:30. Within this branch the ModelProperty
                // condition is always true, so a path is always set.
                return new DateTimePicker
                {
                    Id = context.GetId(name),
                    Label = label,
                    ShowDate = false,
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
                    Value = value == null ? ((DateTime?)null) : new DateTime(value.Value.Ticks),
                    ModelProperty = isReadonly != true
                        ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                        : null
                };
            }
            else
            {
                // Within this branch isReadonly is true, so Required is always false and
                // ModelProperty is always null.
                return new TextField
                {
                    Id = context.GetId(name),
                    Required = isReadonly != true && isRequired,
                    Type = "text",
                    Label = label,
                    Disabled = isReadonly,
                    Errors = new ValidationErrors { Required = Strings.FieldRequired },
                    Value = value?.ToString(),
                    ModelProperty = isReadonly != true
                        ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                        : null
                };
            }
        }
    }
}
