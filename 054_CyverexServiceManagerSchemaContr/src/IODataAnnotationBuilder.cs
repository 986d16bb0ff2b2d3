using System.Collections.Generic;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IODataAnnotationBuilder
    {
        /// <summary>
        /// Turns an attribute instance on a target into a vocabulary annotation.
        /// </summary>
        IEdmVocabularyAnnotation Attribute<T>(IEdmVocabularyAnnotatable target, T attributeValue)
            where T : System.Attribute;

        /// <summary>
        ///     Expands complex type into property annotations as needed by
        ///     the interpretation layer.
        /// </summary>
        /// <param name="annotations"></param>
        IEnumerable<IEdmVocabularyAnnotation> ExpandComplexAnnotations(
            IEnumerable<IEdmVocabularyAnnotation> annotations);
    }
}
