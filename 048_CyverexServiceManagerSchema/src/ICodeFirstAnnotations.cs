/*
 * Declares a source of vocabulary annotations defined in code, produced for a given EDM model.
 */
using System.Collections.Generic;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema;

public interface ICodeFirstAnnotations
{
    IEnumerable<IEdmVocabularyAnnotation> GetCodeAnnotations(IEdmModel model);
}
