/*
 * Converts an EDM vocabulary annotation into an ODataAnnotation that carries the term's name and
 * namespace and a converted value. The lookup tables are passed to the base class, so
 * FindTargetByEdm can resolve where each annotation belongs.
 */
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.Graph.Client.OData.Schema
{
    internal sealed partial class EdmAnnotationBuilder : AnnotationBuilder
    {
        internal EdmAnnotationBuilder(System.Collections.Generic.IDictionary<string, ODataTypeDescriptor> allTypes, System.Collections.Generic.IDictionary<string, System.Collections.Generic.Dictionary<string, ODataPropertyDescriptor>> propertiesByType)
            : base(allTypes, propertiesByType)
        {
        }

        internal ODataAnnotation BuildODataAnnotation(IEdmVocabularyAnnotation annotation)
        {
            var annotationValue = BuildODataAnnotationValue(annotation.Value);

            return new ODataAnnotation() { Name = annotation.Term.Name, Namespace = annotation.Term.Namespace, Value = annotationValue };
        }
    }
}
