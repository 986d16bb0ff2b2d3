/*
 * Translates attribute values between LDAP and the GraphObject model using AdSchemaAttribute
 * metadata. Convert and ConvertAdProperty read a DirectoryAttribute, and ConvertGraphProperty
 * fills a DirectoryAttributeModificationCollection from graph values. GetMappedProperty maps OData
 * property names.
 */
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using System.DirectoryServices.Protocols;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IPropertyConverter
    {
        string GetMappedProperty(string oDataProperty);

        void Convert(GraphObject graphObject, DirectoryAttribute adAttribute, AdSchemaAttribute schemaAttribute);

        void ConvertGraphProperty(AdSchemaAttribute schemaAttribute, GraphObject graphObject, DirectoryAttributeModificationCollection adAttributes);

        object ConvertAdProperty(AdSchemaAttribute schemaAttribute, DirectoryAttribute attribute);

        IEdmTypeReference GetCustomTypeReference(AdSchemaAttribute attribute);
    }
}
