/*
 * Joins a schema element's namespace and name with a dot, giving keys such as "NS.User".
 */
using Microsoft.OData.Edm;

namespace Cyverex.Graph.Client.OData.Schema
{
    internal static class EdmExtensions
    {
        internal static string GetTypeFullName(this IEdmSchemaElement schemaElement)
        {
            return schemaElement.Namespace + "." + schemaElement.Name;
        }
    }
}
