/*
 * Declares how schema identifiers are built for namespaced names, operations, structured and enum
 * types, and properties. Overloads take either EDM objects or strings such as signatures, full
 * type names and type ids.
 */
namespace Cyverex.ServiceManager.Schema
{
    using Microsoft.OData.Edm;

    public interface ISchemaIdGenerator
    {
        string Create(string @namespace, string name);

        string CreateOperationId(IEdmOperation operation);

        string CreateOperationId(string signature);

        string CreateStructTypeId(IEdmStructuredType source);

        string CreateStructTypeId(string fullTypeName);

        string CreateEnumTypeId(IEdmEnumType type);

        string CreatePropertyId(IEdmProperty property, IEdmStructuredType implementingType);

        string CreatePropertyId(string name, string typeId);

        string CreatePropertyId(string name);
    }
}
