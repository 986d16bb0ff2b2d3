using System.Collections.Generic;
using System.Reflection;

using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// Reads types, terms and annotations from templates and writes annotations back.
    /// </summary>
    public interface ISchemaTemplateService
    {
        structuredType[] LoadTypes();
        schemaTerm[] LoadTerms();

        /// <summary>
        /// Save the annoations to storage
        /// </summary>
        /// <param name="annotations">Collection of annotations</param>
        void SaveAnnotations(IEnumerable<schemaAnnotation> annotations, string templatePath);


        /// <summary>
        /// Save the annoations to storage
        /// </summary>
        /// <param name="annotations">Collection of annotations</param>
        void SaveAnnotations(IEnumerable<schemaAnnotation> annotations, string templatePath, bool replaceValues);

        IEnumerable<schemaAnnotation> LoadAnnotations(string templatePath);

        /// <summary>
        /// Reads annotations from a resource embedded in the given assembly rather than from a file
        /// path.
        /// </summary>
        IEnumerable<schemaAnnotation> LoadResourceAnnotations(Assembly assembly, string resourceName);
    }
}
