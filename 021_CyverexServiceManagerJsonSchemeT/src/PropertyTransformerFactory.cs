/*
 * Picks the transformer for an OData property or type by finding a transformer class in the
 * catalog and resolving it from the service provider. Navigation properties go straight to the
 * object-link transformer. Collections are looked up in the collection map by element kind. Other
 * types are looked up in the type map by primitive kind, full type name or type kind. When no
 * entry matches, the generic PropertyTransformer is resolved instead.
 */
using Cyverex.ServiceManager.JsonScheme.Transformers.Complex;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.JsonScheme.Transformers;

internal class PropertyTransformerFactory : IPropertyTransformerFactory
{
    private readonly IServiceProvider serviceProvider;
    private readonly TransformersCatalog catalog;

    public PropertyTransformerFactory(IServiceProvider serviceProvider, TransformersCatalog catalog)
    {
        this.serviceProvider = serviceProvider;
        this.catalog = catalog;
    }

    public IPropertyTransformer Create(IEdmProperty property)
    {
        IEdmType type = property.Type.Definition;

        // Checked before the type, so a navigation property never reaches the catalog.
        if (property.PropertyKind == EdmPropertyKind.Navigation) {
            return (IPropertyTransformer)serviceProvider.GetService(typeof(ObjectLinkPropertyTransformer));
        }

        return Create(type);
    }

    public IPropertyTransformer Create(IEdmType type)
    {
        var transformerType =
            type.TypeKind == EdmTypeKind.Collection
                ? CreateByCollectionType(type)
                : CreateByType(type);

        return (IPropertyTransformer)(transformerType is not null
            ? serviceProvider.GetService(transformerType)
            : serviceProvider.GetService(typeof(PropertyTransformer)));
    }

    private Type? CreateByType(IEdmType type)
    {
        Type? transformerType = null;

        if (type is IEdmPrimitiveType primitiveType and { PrimitiveKind: not EdmPrimitiveTypeKind.None }) {
            // Primitive keys are enum member names, e.g. Int32 or String.
            catalog.Types.TryGetValue(primitiveType.PrimitiveKind.ToString(), out transformerType);
        } else if(type.TypeKind is EdmTypeKind.Complex) {
            // A complex type is looked up by its full name first, then under the wildcard key.
            catalog.Types.TryGetValue(type.FullTypeName(), out transformerType);

            if (transformerType is null) {
                catalog.Types.TryGetValue("*", out transformerType);
            }

        } else {
            catalog.Types.TryGetValue(type.TypeKind.ToString(), out transformerType);
        }

        return transformerType;
    }

    private Type? CreateByCollectionType(IEdmType type)
    {
        IEdmCollectionType collectionType = type as IEdmCollectionType;
        Type? transformerType = null;

        var primitiveTypeKind = collectionType.ElementType.PrimitiveKind();
        // The element is looked up by its primitive kind name first, then by its type kind name
        // when that finds nothing.
        catalog.collectionTypes.TryGetValue(primitiveTypeKind.ToString(), out transformerType);

        if (transformerType is null) {
            var typeKind = collectionType.ElementType.TypeKind();
            catalog.collectionTypes.TryGetValue(typeKind.ToString(), out transformerType);
        }

        return transformerType;
    }
}
