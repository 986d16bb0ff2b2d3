/*
 * Turns numeric properties into number-typed text fields. It reuses the text field built by the
 * string transformer, then overrides its data type, pattern and component type. Only Int32 gets a
 * validation pattern; every other numeric kind listed on the class gets a null pattern.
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

[EdmPrimitiveType(EdmPrimitiveTypeKind.Int16)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Int32)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.SByte)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Byte)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Int64)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Double)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Decimal)]
[EdmPrimitiveType(EdmPrimitiveTypeKind.Single)]
internal class NumberPropertyTransformer : StringPropertyTransformer
{
    private const string DataType = "Edm.Int32";
    private const string ComponentType = "number";
    /// <summary>
    /// Accepts unsigned decimal digit strings from 0 up to 2147483647. For example, 2147483647
    /// matches, 2147483648 fails at its last digit, and -5 fails on the sign.
    /// </summary>
    private const string PositiveInt32Regex = "^([0-9]{1,9}|1[0-9]{9}|2(0[0-9]{8}|1([0-3][0-9]{7}|4([0-6][0-9]{6}|7([0-3][0-9]{5}|4([0-7][0-9]{4}|8([0-2][0-9]{3}|3([0-5][0-9]{2}|6([0-3][0-9]|4[0-7])))))))))$";

    public NumberPropertyTransformer(ISchemeRequestContext context, IMapper mapper) : base(context, mapper) { }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        var (_, _, _, type) = properyDescriptions;

        // The base Convert returns a TextField, so the cast yields a field already filled from the
        // name, label, required flag and other common properties.
        var textField = base.Convert(properyDescriptions) as TextField;
        var type_ = (type as IEdmPrimitiveType).PrimitiveKind;
        var (pattern, errorMessage) = GetRegex(type_);

        textField.DataType = DataType;
        // Replaces whatever pattern the base copied from the property description, with null for
        // kinds other than Int32.
        textField.Pattern = pattern;
        textField.Type = ComponentType;

        return textField;
    }

    private (string Regex, string ErrorMessage) GetRegex(EdmPrimitiveTypeKind type)
        => type switch {
            EdmPrimitiveTypeKind.Int32 => (PositiveInt32Regex, Strings.Strings.PositiveNumberFormat),
            _ => (null, null)
        };
}
