/*
 * Loads annotations from outside the model: vocabulary annotations from XML files checked against
 * a reference model, and schemaAnnotation records from a template path.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IExternalAnnotations
    {
        IEnumerable<IEdmVocabularyAnnotation> LoadFromXmlFiles(IEdmModel referenceModel);

        IEnumerable<schemaAnnotation> LoadFromTemplates(string templatePath);
    }
}
