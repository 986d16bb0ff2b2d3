/*
 * Declares a contract for building OData EDM schema pieces: template types from structured types,
 * annotation types from terms, and type references copied or found by name.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Schema
{
    public interface ISchemaElementBuilder
    {
        void BuildTemplateTypes(structuredType[] loadedTypes);
        void ExtendAnnotationTypes(Term term);
        /// <summary>
        /// Unlike the void overload, takes an AnnotationKind target and returns a type reference.
        /// </summary>
        IEdmTypeReference ExtendAnnotationTypes(Term term, AnnotationKind targetType);
        IEdmTypeReference CopyType(IEdmTypeReference source);
        IEdmTypeReference GetTypeReference(string typeName);
        void Initialize(EdmModel model);
    }
}
