/*
 * Declares conversions from OData EDM model elements into the schema's own model types: structured
 * types, enums, operations, and the structural and navigation properties of a structured type.
 * Collected annotations are converted together with the runtime schema they belong to.
 */
using System.Collections.Generic;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema;

public interface ISchemaElementConverter
{
    structuredType BuildStructuredType(IEdmStructuredType stype);
    enumType BuildEnumType(IEdmEnumType type);
    schemaOperation BuildOperationType(IEdmOperation operation);
    IEnumerable<schemaAnnotation> BuildAnnotations(IEnumerable<CollectedAnnotation> collectAnnotations, ISchema runtimeSchema);

    #region ITypeDescriptor

    structuralProperty[] BuildStructuredProps(IEdmStructuredType source);

    navigationProperty[] BuildNavigationProps(IEdmStructuredType source);

    #endregion ITypeDescriptor
}
