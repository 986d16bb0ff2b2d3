/*
 * Builds a numeric text field for the integer, decimal and floating-point Edm kinds. Create asks
 * GetRegex for a kind-specific pattern and message, and only Int32 has one. A caller-supplied
 * pattern takes precedence over it. The field is required and bound to the model only when the
 * property is not explicitly read-only.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class NumberPropertyTransformer : PrimitivePropertyTransformer
{
    /// <summary>
    /// Matches unsigned decimal strings from 0 to 2147483647. Up to nine digits always pass, and
    /// ten-digit values are narrowed digit by digit through the nested groups. For example,
    /// 2147483647 matches but 2147483648 and -5 do not.
    /// </summary>
    private const string PositiveInt32Regex = @"^([0-9]{1,9}|1[0-9]{9}|2(0[0-9]{8}|1([0-3][0-9]{7}|4([0-6][0-9]{6}|7([0-3][0-9]{5}|4([0-7][0-9]{4}|8([0-2][0-9]{3}|3([0-5][0-9]{2}|6([0-3][0-9]|4[0-7])))))))))$";

    public NumberPropertyTransformer() : base(new[]
    {
        EdmPrimitiveTypeKind.Byte,
        EdmPrimitiveTypeKind.SByte,
        EdmPrimitiveTypeKind.Int16,
        EdmPrimitiveTypeKind.Int32,
        EdmPrimitiveTypeKind.Int64,
        EdmPrimitiveTypeKind.Decimal,
        EdmPrimitiveTypeKind.Single,
        EdmPrimitiveTypeKind.Double
    })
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
        // For kinds other than Int32 both values are null, so the field has no pattern unless the
        // caller passes one.
        var (regex, errorMessage) = GetRegex(primitiveKind);
        // The pattern error text is the placeholder when one is given, and otherwise the message
        // from GetRegex.
        var textField =  new TextField
        {
            Required = isReadonly != true && isRequired,
            Id = context.GetId(name),
            Type = "number",
            Pattern = pattern ?? regex,
            Label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name),
            PlaceHolder = placeholder,
            Errors = new ValidationErrors
            {
                Required = Strings.FieldRequired,
                Pattern = placeholder ?? errorMessage
            },
            Disabled = isReadonly,
            Value = propertyValue,
            ModelProperty = isReadonly != true
                ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase())
                : null,
            Tooltip = tooltip
        };

        return textField;
    }

    /// <summary>
    /// Int64 and the other wider kinds fall to the default branch and get no range check.
    /// </summary>
    private (string regex, string errorMessage) GetRegex(EdmPrimitiveTypeKind type)
    {
        switch (type)
        {
            case EdmPrimitiveTypeKind.Int32:
                return (PositiveInt32Regex, Strings.InvalidNumber);
            default:
                return (null, null);
        }
    }
}
