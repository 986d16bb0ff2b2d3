/*
 * Renders binary properties as a text field that shows Windows security identifiers in their
 * string form. Create passes the raw value through Convert and builds the field, and Convert also
 * handles collections of SIDs.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Principal;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers
{
    public class SidPropertyTransformer : PrimitivePropertyTransformer
    {
        public SidPropertyTransformer() : base(new[] { EdmPrimitiveTypeKind.Binary })
        {
        }

        protected SidPropertyTransformer(EdmPrimitiveTypeKind[] allowedPrimitives) : base(allowedPrimitives)
        {
        }

        /// <summary>
        /// Has no setter or initializer, so it is always false.
        /// </summary>
        public override bool Default { get; }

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
            // The field is marked required only when a value is already present and the property
            // is also editable and required.
            var hasValue = propertyValue != null;
            var value = Convert(propertyValue);

            return new TextField
            {
                Id = context.GetId(name),
                Required = hasValue && isReadonly != true && isRequired,
                Type = null,
                Label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name),
                Disabled = isReadonly,
                Autocomplete = null,
                Errors = new ValidationErrors { Required = Strings.FieldRequired },
                Value = value,
                ModelProperty = isReadonly != true || context.IsNestedComplex
                    ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                    : null,
                Tooltip = tooltip,
                PlaceHolder = placeholder
            };
        }

        /// <summary>
        /// Parses the bytes from offset 0 and returns the "S-1-..." text; bytes that
        /// SecurityIdentifier rejects produce an empty string instead of an exception.
        /// </summary>
        private static string SidToSddl(byte[] sidInBytes)
        {
            try
            {
                var sid = new SecurityIdentifier(sidInBytes, 0);
                return sid.Value.ToString();
            }
            catch (Exception)
            {
                // Should not happen
            }

            return "";
        }

        /// <summary>
        /// Null stays null, and a single byte array becomes one SID string. Any other enumerable
        /// becomes a string array built only from its byte-array elements, dropping everything
        /// else, so a plain string, being an enumerable of chars, yields an empty array. Other
        /// values are returned unchanged.
        /// </summary>
        public override object Convert(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is byte[] bytes)
            {
                return SidToSddl(bytes);
            }

            if (value is IEnumerable enumerable)
            {
                return enumerable.OfType<byte[]>().Select(SidToSddl).ToArray();
            }

            return value;
        }
    }
}
