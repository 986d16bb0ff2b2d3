/*
 * Immutable records describe a form for an EDM type: FormInfo bundles title details, effective
 * annotations, the type name and an array of titled, ordered property sets, which derived records
 * fill with several EDM properties, one property or a custom view string.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record FormInfo(ObjectTitleInfo ObjectTitleInfo, PropertySet[] PropertySets, effectiveAnnotation[] EffectiveAnnotations, string fullTypeName);
    public record ObjectTitleInfo(string TitleProperty, bool? IsTitleReadonly, string DescriptionProperty, bool? IsDescriptionReadonly, string[] ObjectFacts);
    /// <summary>
    /// Base record, so a PropertySet[] can hold any of the derived kinds declared below.
    /// </summary>
    public record PropertySet(string Title, long Order);
    public record CustomPropertySet(string Title, long Order, IEdmProperty[] Properties) : PropertySet(Title, Order);
    public record CollectionNavView(string Title, long Order, IEdmProperty Property) : PropertySet(Title, Order);
    public record CustomView(string Title, long Order, string customView) : PropertySet(Title, Order);
}
