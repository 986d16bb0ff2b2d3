/*
 * Declares a collector of vocabulary annotations. Each annotation it adds carries a source name
 * and an integer priority and is returned as a CollectedAnnotation. Terms and collected
 * annotations can be listed, and annotations can be loaded from an EdmModel or an external
 * template path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts
{
	public interface IAnnotationCollector
	{
		CollectedAnnotation AddAnnotation(IEdmVocabularyAnnotation annotation, string source, int priority);
		CollectedAnnotation AddAnnotation(IEdmVocabularyAnnotatable target, string term, IEdmExpression value, string source, string qualifier, int priority);
		IEdmTerm GetTerm(string name);
		IEnumerable<IEdmTerm> GetTerms();
		IEnumerable<CollectedAnnotation> GetAnnotations();
		void LoadAnnotations(EdmModel model);
		Task InitAsync(EdmModel model);
		void LoadExternalAnnotations(string templatePath);
	}
}
