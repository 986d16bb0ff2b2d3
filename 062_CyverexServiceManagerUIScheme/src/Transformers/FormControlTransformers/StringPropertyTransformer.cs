/*
 * Builds a text field for string and GUID properties, and serves as the base that other text-like
 * transformers reuse with their own primitive kinds. Properties named "password" in any case, or
 * flagged confidential, become password inputs whose stored value is never sent to the form.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers
{
    public class StringPropertyTransformer : PrimitivePropertyTransformer
    {
        public StringPropertyTransformer()
            : base(new[] { EdmPrimitiveTypeKind.Guid, EdmPrimitiveTypeKind.String })
        {
        }

        protected StringPropertyTransformer(EdmPrimitiveTypeKind[] allowedPrimitives) : base(allowedPrimitives)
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
            var hasValue = propertyValue != null;
            var isPassword = name.Equals("password", StringComparison.OrdinalIgnoreCase) || isConfidential == true;
            // A password's value is withheld; the placeholder set below shows whether one already
            // exists.
            var value = isPassword ? null : propertyValue;

            // Required holds for an editable required field unless it is a password that already
            // has a value, so a set password can be left blank: a password with a value gives
            // (false || false) and thus false. Read-only fields show
            // EdmTypeToUIConverter.DisplayValue of the value, and ModelProperty is bound only when
            // the field is editable or inside a nested complex context.
            var result = new TextField
            {
                Id = context.GetId(name),
                Required = (propertyValue == null || (!isPassword && hasValue)) && isReadonly != true && isRequired,
                Type = isPassword ? "password" : null,
                Label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name),
                Disabled = isReadonly,
                Autocomplete = isPassword ? "new-password" : null,
                Errors = new ValidationErrors { Required = Strings.FieldRequired },
                Value = isReadonly == true ? EdmTypeToUIConverter.DisplayValue(value) : value,
                ModelProperty = isReadonly != true || context.IsNestedComplex
                    ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                    : null,
                Tooltip = tooltip,
                PlaceHolder = placeholder
            };

            // Password placeholders replace any placeholder passed in: a stored password gets the
            // PasswordSet text at medium weight, otherwise the EnterPassword prompt.
            if (isPassword)
            {
                if(propertyValue != null)
                {
                    result.PlaceHolder = Strings.PasswordSet;
                    result.Style = new CssStyle { FontWeight = "500" };
                }
                else
                {
                    result.PlaceHolder = Strings.EnterPassword;
                }
            }
            return result;
        }
    }
}
