/*
 * Declares a store of vocabulary terms loaded from template terms. Terms can be looked up by name
 * as native EDM terms or schema terms, and an annotation's term value can be read.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

using Microsoft.OData.Edm.Vocabularies;

using System.Collections.Generic;

namespace Cyverex.ServiceManager.Schema;

public interface ITermStore
{
    void Load(schemaTerm[] templateTerms);
    IEdmTerm FindNativeTerm(string termName);
    Term FindTerm(string termName);
    bool IsTermName(string termName);
    IEnumerable<Term> GetTerms();
    TermValue GetTermValue(IEdmVocabularyAnnotation annotation);
}
