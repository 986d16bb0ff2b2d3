/*
 * Declares a store of OData vocabulary terms that can be loaded, looked up by qualified name and
 * enumerated.
 */
using System.Collections.Generic;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts;

public interface IVocabularyStore
{
    void Load();

    IEdmTerm FindTerm(string quilifiedName);

    IEnumerable<IEdmTerm> GetTerms();
}
