/*
 * Picks a property transformer from either an EDM property or an EDM type.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IPropertyTransformerFactory
{
    IPropertyTransformer Create(IEdmProperty type);
    IPropertyTransformer Create(IEdmType type);
}
