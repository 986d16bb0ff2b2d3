/*
 * Declares how lists of annotation records are built for any annotatable element, for a structured
 * type or for its properties, with an option to include derived types and filter by term. It also
 * builds them for a type's actions, with a flag for collections.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IEffectiveAnnotationBuilder
    {
        IEnumerable<annotation> BuildAnnotations(IEdmVocabularyAnnotatable type);

        IEnumerable<annotation> BuildAnnotations(IEdmStructuredType type, bool includeDerived, string term = null);

        IEnumerable<annotation> BuildActionAnnotations(IEdmType type, bool collection);

        IEnumerable<annotation> BuildPropertiesAnnotations(IEdmStructuredType type, bool includeDerived, string term = null);
    }
}
