/*
 * Property view that forwards Title and Order to PropertyView and adds a View string and an EDM
 * property.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record CustomView(string Title, long Order, string View, IEdmProperty Property) : PropertyView(Title, Order);
}
