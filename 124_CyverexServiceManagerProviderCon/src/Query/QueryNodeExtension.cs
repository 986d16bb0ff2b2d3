/*
 * Strips any chain of OData Convert wrappers and returns the inner node as a SingleValueNode, or
 * null if there is none or it is another kind of node.
 */
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public static class QueryNodeExtension
    {
        public static SingleValueNode SkipConvertNodes(this QueryNode node)
        {
            while (node is not null && node.Kind == QueryNodeKind.Convert)
                node = (node as ConvertNode)?.Source;

            return node as SingleValueNode;
        }
    }
}
