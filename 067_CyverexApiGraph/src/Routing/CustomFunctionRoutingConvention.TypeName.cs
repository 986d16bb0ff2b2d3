using Microsoft.OData.Edm;

namespace Cyverex.Api.Graph.Routing
{
    internal sealed partial class CustomFunctionRoutingConvention
    {
        /// <summary>
        /// The name of the entity type a path segment addresses (the element type for a collection), without its
        /// namespace: "WebAction" for a web action key segment.
        /// </summary>
        private static string ResolveTypeName(IEdmType edmType)
        {
            if (edmType is IEdmCollectionType collectionType)
            {
                edmType = collectionType.ElementType.Definition;
            }

            return (edmType as IEdmSchemaType)?.Name;
        }
    }
}
