/*
 * Reads a schema source into a target EDM model under a given namespace and root entity type.
 * Exposes the native model, a mapping between structured types, and per-type string sets for
 * queries and read-only properties.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

using System.Collections.Generic;
using Microsoft.OData.Edm;


public interface ISchemaReader
{
    IEdmModel NativeModel { get; }

    IDictionary<IEdmStructuredType, IEdmStructuredType> StructuredTypes { get; }

    IDictionary<IEdmStructuredType, HashSet<string>> Queries { get; }

    IDictionary<IEdmStructuredType, HashSet<string>> ReadonlyProps { get; }

    void Read(
        string schemaSource,
        string targetNamespace,
        EdmModel targetModel,
        EdmEntityType targetRoot);
}
