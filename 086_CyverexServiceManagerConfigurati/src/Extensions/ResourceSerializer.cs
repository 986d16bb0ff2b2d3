/*
 * Customizes how OData entity and complex resources are written. Structural properties are dropped
 * when their value is null, when they are an empty collection, or when building them throws, and
 * the failure is logged as a warning. For entity types with a media stream, a media resource is
 * attached with a content type and a read link built from the current request URL. Most other
 * overrides either call the base directly or log a warning and rethrow, so write failures still
 * surface to the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.OData;
using Microsoft.OData.Edm;
using ILog = log4net.ILog;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions
{
    public class ResourceSerializer : ODataResourceSerializer
    {
        /// <summary>
        /// Receives warnings from every override here that catches an exception.
        /// </summary>
        private readonly ILog logger;
        private readonly IQueryFactory queryFactory;

        public ResourceSerializer(IQueryFactory queryFactory, ODataSerializerProvider provider, ILog logger) : base(
            provider)
        {
            this.queryFactory = queryFactory;
            this.logger = logger;
        }

        public override ODataProperty CreateStructuralProperty(
            IEdmStructuralProperty property,
            ResourceContext resourceContext)
        {
            try
            {
                // If the base returns null, the Value access below throws, and the catch turns
                // that into a logged warning and a null result.
                var result = base.CreateStructuralProperty(property, resourceContext);

                if (result.Value is null)
                {
                    return null;
                }

                // A collection with no items is omitted like a null value, so empty arrays are not
                // written; a collection with one item is kept.
                if (result.Value is ODataCollectionValue value && !value.Items.Any())
                {
                    return null;
                }

                return result;
            }
            catch (Exception ex)
            {
                // The null-conditional chain keeps building this message from throwing again; only
                // ex.Message is logged, not the exception or its stack trace.
                logger.Warn($"Failed to serialize property {property?.DeclaringType?.FullTypeName()}/{property?.Name} : {ex.Message}");
                return null; // Skip
            }
        }

        public override ODataResource CreateResource(
            SelectExpandNode selectExpandNode,
            ResourceContext resourceContext)
        {
            var resource = base.CreateResource(selectExpandNode, resourceContext);

            // Only entity types declared with HasStream get a media resource; complex types and
            // entities without a stream return the base resource as is.
            if (resourceContext.StructuredType is IEdmEntityType entityType && entityType.HasStream)
            {
                // GetDisplayUrl rebuilds the absolute request URL, including any query string.
                var requestUrl = resourceContext.Request.GetDisplayUrl();

                if (string.IsNullOrEmpty(requestUrl))
                {
                    logger.Warn("Unable to determine request path. " + resourceContext.Request?.Path.Value);
                }
                else
                {
                    if (requestUrl.Contains("?"))
                    {
                        requestUrl = requestUrl.Substring(0, requestUrl.IndexOf("?"));
                    }

                    // A media resource is set only when a URL was found; in the branch above the
                    // resource is returned without one.
                    resource.MediaResource = new ODataStreamReferenceValue();

                    // The entity's own contentType value is used only when it exists and is a
                    // string; otherwise the generic binary type is used.
                    if (resourceContext.EdmObject.TryGetPropValue("contentType", out var contentType) &&
                        contentType is string)
                    {
                        resource.MediaResource.ContentType = contentType as string;
                    }
                    else
                    {
                        resource.MediaResource.ContentType = "application/octet-stream";
                    }

                    // A missing id yields null, and a non-string id becomes null through the
                    // as-cast passed to IsIdEqual.
                    var id = resourceContext.EdmObject.GetPropValue("id", null);
                    var lastSegment = new Uri(requestUrl, UriKind.Absolute).Segments?.LastOrDefault();

                    if (lastSegment != null && lastSegment.IsIdEqual(id as string))
                    {
                        resource.MediaResource.ReadLink = new Uri(
                            string.Format(requestUrl + "/$value"),
                            UriKind.Absolute);
                    }
                    else
                    {
                        resource.MediaResource.ReadLink = new Uri(
                            string.Format($"{requestUrl}/{id}/$value"),
                            UriKind.Absolute);
                    }
                }
            }

            return resource;
        }

        public override void AppendDynamicProperties(
            ODataResourceBase resource,
            SelectExpandNode selectExpandNode,
            ResourceContext resourceContext)
        {
            try
            {
                base.AppendDynamicProperties(resource, selectExpandNode, resourceContext);
            }
            catch (Exception ex)
            {
                // Unlike CreateStructuralProperty, failures here are logged and rethrown with
                // throw;, which keeps the original stack trace, so the write still fails.
                logger.Warn("AppendDynamicProperties failed", ex);
                throw;
            }
        }

        /// <summary>
        /// This override and the next three pass straight to the base and change no behaviour.
        /// </summary>
        public override string CreateETag(ResourceContext resourceContext)
        {
            return base.CreateETag(resourceContext);
        }

        public override ODataNestedResourceInfo CreateNavigationLink(
            IEdmNavigationProperty navigationProperty,
            ResourceContext resourceContext)
        {
            return base.CreateNavigationLink(navigationProperty, resourceContext);
        }

        public override ODataAction CreateODataAction(IEdmAction action, ResourceContext resourceContext)
        {
            return base.CreateODataAction(action, resourceContext);
        }

        public override ODataFunction CreateODataFunction(IEdmFunction function, ResourceContext resourceContext)
        {
            return base.CreateODataFunction(function, resourceContext);
        }

        public override ODataValue CreateODataValue(
            object graph,
            IEdmTypeReference expectedType,
            ODataSerializerContext writeContext)
        {
            try
            {
                return base.CreateODataValue(graph, expectedType, writeContext);
            }
            catch (Exception ex)
            {
                // Logged with the exception object, then rethrown unchanged.
                logger.Warn("CreateODataValue failed", ex);
                throw;
            }
        }

        public override SelectExpandNode CreateSelectExpandNode(ResourceContext resourceContext)
        {
            // Returns the base node without changes.
            var node = base.CreateSelectExpandNode(resourceContext);
            return node;
        }

        public override void WriteDeltaObjectInline(
            object graph,
            IEdmTypeReference expectedType,
            ODataWriter writer,
            ODataSerializerContext writeContext)
        {
            try
            {
                base.WriteDeltaObjectInline(graph, expectedType, writer, writeContext);
            }
            catch (Exception ex)
            {
                // Same log-and-rethrow pattern as the other write overrides.
                logger.Warn("WriteDeltaObjectInline failed", ex);
                throw;
            }
        }

        public override void WriteObject(
            object graph,
            Type type,
            ODataMessageWriter messageWriter,
            ODataSerializerContext writeContext)
        {
            try
            {
                base.WriteObject(graph, type, messageWriter, writeContext);
            }
            catch (Exception ex)
            {
                // Same log-and-rethrow pattern as the other write overrides.
                logger.Warn("WriteObject failed", ex);
                throw;
            }
        }

        public override void WriteObjectInline(
            object graph,
            IEdmTypeReference expectedType,
            ODataWriter writer,
            ODataSerializerContext writeContext)
        {
            try
            {
                base.WriteObjectInline(graph, expectedType, writer, writeContext);
            }
            catch (Exception ex)
            {
                // Same log-and-rethrow pattern as the other write overrides.
                logger.Warn("WriteObjectInline failed", ex);
                throw;
            }
        }

        public override async Task WriteObjectAsync(
            object graph,
            Type type,
            ODataMessageWriter messageWriter,
            ODataSerializerContext writeContext)
        {
            try
            {
                // The await inside the try is what lets the catch see failures that happen
                // asynchronously; without it those failures would skip the log.
                await base.WriteObjectAsync(graph, type, messageWriter, writeContext);
            }
            catch (Exception ex)
            {
                logger.Warn("WriteObjectAsync failed", ex);
                throw;
            }
        }
    }
}
