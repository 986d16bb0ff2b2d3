/*
 * Turns a Boolean model property into a checkbox form control. The constructor registers the
 * transformer for the Boolean kind only. Create builds the checkbox with the base class's label
 * rule and binds it to the model path unless the property is explicitly read-only.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class BoolPropertyTransformer : PrimitivePropertyTransformer
{
    public BoolPropertyTransformer() : base(new[] { EdmPrimitiveTypeKind.Boolean })
    {
    }

    public override UIComponent Create(IUISchemeContext context, string name, string displayName,
        EdmPrimitiveTypeKind primitiveKind, bool isRequired, bool? isReadonly, bool hideLabel, bool? isConfidential,
        string tooltip, string placeholder, string pattern, object propertyValue)
    {
        // A null or non-bool value becomes false, so the checkbox always starts in a definite
        // state.
        var value = (propertyValue as bool?).GetValueOrDefault();

        // Only isReadonly == true leaves the checkbox unbound. A null flag counts as editable.
        var checkBox = new Checkbox
        {
            Id = context.GetId(name),
            Label = MakeLabel(hideLabel, context.UseFormAnnotations, displayName, name),
            Value = value,
            Disabled = isReadonly,
            ModelProperty = isReadonly != true ? EdmTypeToUIConverter.MakePath(context, name.ToCamelCase()) : null,
            Tooltip = tooltip
        };

        return checkBox;
    }
}
