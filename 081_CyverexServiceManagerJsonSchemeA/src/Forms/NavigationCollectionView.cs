/*
 * Property view that forwards Title and Order to PropertyView and adds an EDM property.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    public record NavigationCollectionView(string Title, long Order, IEdmProperty Property) : PropertyView(Title, Order);
}
