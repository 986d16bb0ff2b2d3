/*
 * Sends serialization of entity and complex types to one shared ResourceSerializer built with this
 * provider, and leaves every other type kind and every payload serializer choice to the default
 * provider.
 */
using System;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Validation;
using ILog = log4net.ILog;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions
{
    public class SerializerProvider : DefaultODataSerializerProvider
    {
        private readonly ResourceSerializer resourceSerializer;
        private readonly NoEmptyCollectionSerializer collSerializer;

        public SerializerProvider(IServiceProvider rootContainer, IQueryFactory queryFactory, ILog logger) : base(
            rootContainer)
        {
            // Passing this lets the resource serializer's base ask this provider for nested
            // serializers, so nested entity and complex values also go through the custom
            // serializer.
            resourceSerializer = new ResourceSerializer(queryFactory, this, logger);
            collSerializer = new NoEmptyCollectionSerializer(this);
        }

        public override ODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
        {
            // Collections, primitives, enums and other kinds fall through to the base.
            if (edmType.Definition.TypeKind == EdmTypeKind.Entity ||
                edmType.Definition.TypeKind == EdmTypeKind.Complex)
            {
                return resourceSerializer;
            }

            return base.GetEdmTypeSerializer(edmType);
        }

        public override ODataSerializer GetODataPayloadSerializer(Type type, HttpRequest request)
        {
            var result = base.GetODataPayloadSerializer(type, request);
            return result;
        }
    }
}
