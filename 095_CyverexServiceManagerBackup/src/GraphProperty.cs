/*
 * Wraps one property's name and schema type reference, resolving once the structured type of the
 * property or of its collection elements; that element type is null for primitive or untyped
 * properties.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    class GraphProperty
    {
        internal GraphProperty(string name, IEdmTypeReference typeRef)
        {
            this.Name = name;
            this.TypeRef = typeRef;
            this.ElementType = TypeRef?.Definition.AsElementType() as IEdmStructuredType;
        }

        internal string Name { get; }

        internal IEdmTypeReference TypeRef { get; }

        internal IEdmStructuredType ElementType { get; }

        internal bool HasType => TypeRef != null;

        internal bool IsPrimitive => HasType && TypeRef.IsPrimitive();
    }
}
