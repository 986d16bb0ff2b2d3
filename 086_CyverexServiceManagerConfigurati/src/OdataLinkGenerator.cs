/*
 * Builds the URI of an OData entity from the current request, for use as a Location header or an
 * entity id. CreateResourceContext collects three things from the request: the EDM model, the
 * parsed OData path and that path's navigation source. GetEntityType turns the entity into an EDM
 * type reference. GenerateODataLink passes the resulting resource context to the model's link
 * builder for that navigation source, at full metadata level.
 */
using System;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration.Routing
{
    internal static class OdataLinkGenerator
    {
        /// <summary>
        /// When isEntityId is true, only the id link is built, and a missing one throws
        /// InvalidOperationException. Otherwise the edit link is tried first and the id link is the
        /// fallback.
        /// </summary>
        internal static Uri GenerateODataLink(HttpRequest request, object entity, bool isEntityId)
        {
            var resourceContext = CreateResourceContext(request, entity);

            if (resourceContext.NavigationSource.NavigationSourceKind() == EdmNavigationSourceKind.Singleton)
            {
                throw new NotImplementedException();
            }

            var linkBuilder = resourceContext.EdmModel.GetNavigationSourceLinkBuilder(resourceContext.NavigationSource);
            if (isEntityId)
            {
                return linkBuilder.BuildIdLink(resourceContext, Microsoft.AspNet.OData.Formatter.ODataMetadataLevel.FullMetadata)
                    ?? throw new InvalidOperationException();
            }

            return linkBuilder.BuildEditLink(resourceContext, Microsoft.AspNet.OData.Formatter.ODataMetadataLevel.FullMetadata, null)
                ?? linkBuilder.BuildIdLink(resourceContext, Microsoft.AspNet.OData.Formatter.ODataMetadataLevel.FullMetadata);
        }

        private static ResourceContext CreateResourceContext(HttpRequest request, object entity)
        {
            // The model, the OData path and its navigation source must all be present on the
            // request; if any one is missing, the method throws InvalidOperationException before a
            // serializer context is built.
            var model = request.GetModel() ?? throw new InvalidOperationException();
            var path = request.ODataFeature().Path ?? throw new InvalidOperationException();
            var navigationSource = path.NavigationSource ?? throw new InvalidOperationException();

            var serializerContext = new ODataSerializerContext
            {
                NavigationSource = navigationSource,
                Model = model,
                MetadataLevel = Microsoft.AspNet.OData.Formatter.ODataMetadataLevel.FullMetadata,
                Request = request,
                Path = path
            };

            return new ResourceContext(serializerContext, GetEntityType(model, entity), entity);
        }

        /// <summary>
        /// Only an object whose runtime type is exactly EdmEntityObject is accepted, because the
        /// check compares types with == rather than using is. A subclass, a CLR entity, or an
        /// EdmEntityObject whose actual type is not of entity kind all throw NotSupportedException.
        /// The result is a non-nullable entity type reference.
        /// </summary>
        private static IEdmEntityTypeReference GetEntityType(IEdmModel model, object entity)
        {
            Type type = entity.GetType();
            if (typeof(EdmEntityObject) == type)
            {
                var obj = (EdmEntityObject)entity;
                if (obj.ActualEdmType.TypeKind == EdmTypeKind.Entity)
                {
                    return new EdmEntityTypeReference((IEdmEntityType)obj.ActualEdmType, isNullable: false);
                }

                throw new NotSupportedException();
            }

            throw new NotSupportedException();
        }
    }
}
