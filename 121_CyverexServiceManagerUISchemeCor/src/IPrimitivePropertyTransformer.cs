/*
 * Contract for pluggable builders of primitive-kind UI components: CanCreate tests a kind, Create
 * builds the component, Convert maps a raw value, and Default exposes a flag to callers.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Core;

public interface IPrimitivePropertyTransformer
{
    UIComponent Create(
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
        object propertyValue);

    bool CanCreate(EdmPrimitiveTypeKind primitiveKind);

    bool Default { get; }

    object Convert(object value);
}
