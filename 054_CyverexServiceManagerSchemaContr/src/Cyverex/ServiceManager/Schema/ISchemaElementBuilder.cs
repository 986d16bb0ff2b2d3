/*
 * Declares a builder for OData EDM schema elements. Initialize receives the EdmModel, and the
 * other members build template types from loaded structuredType definitions, fill in their
 * properties, add schema types, copy or resolve type references, and extend annotation term types.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
    public interface ISchemaElementBuilder
    {
        void BuildTemplateTypes(structuredType[] loadedTypes);

        void ExtendAnnotationTypes(Contracts.Term term);

        IEdmTypeReference ExtendAnnotationTypes(Contracts.Term term, Contracts.AnnotationKind targetType);

        IEdmTypeReference CopyType(IEdmTypeReference source);

        IEdmTypeReference GetTypeReference(string typeName);

        void Initialize(EdmModel model);

        void PopulateTypeProperties(EdmStructuredType type, IEnumerable<structuralProperty> properties,
            structuredType[] loadedTypes);

        void AddSchemaType(IEdmSchemaType type);
    }
}
