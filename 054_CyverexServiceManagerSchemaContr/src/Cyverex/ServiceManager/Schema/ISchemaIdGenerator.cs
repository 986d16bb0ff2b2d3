/*
 * Declares how string ids are made for namespaced names, operations, structured and enum types,
 * and properties. Operation, structured-type and property ids each have overloads that take either
 * an EDM element or plain strings.
 */
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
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
