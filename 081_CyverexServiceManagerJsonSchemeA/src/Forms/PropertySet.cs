/*
 * Titled, ordered groups of EDM properties, holding either an explicit property array or one
 * collection navigation property.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record PropertySet(string Title, long Order);
    public record CustomPropertySet(string Title, long Order, IEdmProperty[] Properties) : PropertySet(Title, Order);
    public record CollectionNavView(string Title, long Order, IEdmProperty Property) : PropertySet(Title, Order);
}
