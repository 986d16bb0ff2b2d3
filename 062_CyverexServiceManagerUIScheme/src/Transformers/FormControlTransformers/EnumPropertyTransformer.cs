/*
 * Renders an enum-valued property through the string transformer, after turning a CLR enum value
 * into its name run through MakePascal. Because Default is false, the transformer set returns this
 * transformer only when a property requests this exact type and it accepts the kind.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;

namespace Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;

public class EnumPropertyTransformer : StringPropertyTransformer
{
    public override bool Default { get; } = false;

    public override UIComponent Create(
        IUISchemeContext context,
        string name,
        string displayName,
        Microsoft.OData.Edm.EdmPrimitiveTypeKind primitiveKind,
        bool isRequired,
        bool? isReadonly,
        bool hideLabel,
        bool? isConfidential,
        string tooltip,
        string placeholder,
        string pattern,
        object propertyValue)
    {
        // Non-enum values, such as strings that already hold a name, reach the base unchanged.
        if (propertyValue is Enum)
        {
            propertyValue = propertyValue.ToString().MakePascal();
        }

        // The placeholder is passed as null, so any placeholder supplied for the property is
        // dropped.
        return base.Create(
            context,
            name,
            displayName,
            primitiveKind,
            isRequired,
            isReadonly,
            hideLabel,
            isConfidential,
            tooltip,
            null,
            pattern,
            propertyValue);
    }
}
