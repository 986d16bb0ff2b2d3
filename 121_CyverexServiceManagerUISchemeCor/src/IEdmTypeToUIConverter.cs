/*
 * Declares how OData EDM metadata plus an object's current values become UI components. General
 * properties and single primitives convert synchronously. Complex and single-value navigation
 * properties convert asynchronously and receive the parent container they are built under. Every
 * call takes the scheme context, and most also take the effective annotations for the properties
 * they convert.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Core;

public interface IEdmTypeToUIConverter
{
    IEnumerable<UIComponent> FromGeneralProperties(
        IUISchemeContext context,
        IEdmStructuredType entityType,
        IEnumerable<IEdmProperty> properties,
        effectiveAnnotation[] propertyAnnotations,
        GraphObject propertyValue,
        bool forceReadOnly = default);

    Task<IEnumerable<UIComponent>> FromComplexProperties(
        UIContainer parentContainer,
        IUISchemeContext context,
        IEdmType entityType,
        IEnumerable<IEdmProperty> complexProperties,
        effectiveAnnotation[] propertyAnnotations,
        GraphObject graphObject);

    Task<IEnumerable<UIComponent>> FromSingleValueNavigationProperties(
        UIContainer parentContainer,
        IUISchemeContext context,
        IEdmType entityType,
        IEnumerable<IEdmNavigationProperty> navigationProperties,
        IEnumerable<navigationDescriptor> navDescriptors,
        IEnumerable<effectiveAnnotation> annotations,
        GraphObject graphObject);

    /// <summary>
    /// Builds one component from a single primitive value and its label, validation and display
    /// settings. The nullable read-only and confidential flags allow an unset state, and
    /// customConverterType defaults to null.
    /// </summary>
    UIComponent FromPrimitiveProperty(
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
        object propertyValue,
        Type customConverterType = default);

    /// <summary>
    /// The collection variants return arrays rather than lazy sequences.
    /// </summary>
    UIComponent[] FromComplexCollection(
        IUISchemeContext context,
        IEdmStructuredType entityType,
        IEnumerable<IEdmProperty> complexCollection,
        effectiveAnnotation[] effectiveAnnotations,
        GraphObject graphObject);

    UIComponent[] FromSoftLinkCollection(
        IUISchemeContext context,
        IEdmStructuredType entityType,
        IEnumerable<IEdmProperty> complexCollection,
        effectiveAnnotation[] effectiveAnnotations,
        GraphObject graphObject);
}
