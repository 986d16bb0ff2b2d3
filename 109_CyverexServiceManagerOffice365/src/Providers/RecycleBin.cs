/*
 * Exposes a tenant's Office recycle bin as a virtual entity that is backed by Graph's
 * directory/deletedItems. IsRoot detects the bin node itself, and GetProps builds its properties
 * without calling Graph. RunActionAsync serves two bin actions through the request service.
 * "getByIds" reads deleted items one at a time, and "undelete" posts the Graph restore action.
 * BuildPath rewrites a path that goes below the bin so that it addresses
 * directory/deletedItems/{type} in the Graph model.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using EnsureThat;
using log4net;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Providers
{
    public class RecycleBin : IRecycleBin
    {
        private const string RestoreAction = "microsoft.graph.restore";

        private readonly ILog logger;
        private readonly IEdmModel graphModel;
        /// <summary>
        /// Resolved from the system schema, not the Graph model. IsRoot compares a path's entity
        /// type against it by reference.
        /// </summary>
        private readonly IEdmEntityType binType;
        private readonly IQueryFactory queryFactory;
        private readonly IRequestService requestService;

        public RecycleBin(IRequestService requestService, IQueryFactory queryFactory, IMsGraphSchema graphSchema, ISchema schema, ILog logger)
        {
            EnsureArg.IsNotNull(logger);
            this.logger = logger;
            this.graphModel = graphSchema.GetModel();
            this.queryFactory = queryFactory;
            this.requestService = requestService;
            this.binType = schema.GetEntityType("microsoft.graph.msGraphRecycleBin");
        }

        public bool IsRoot(IRequestPath path)
        {
            // The Office-path check keeps other systems' paths of the same type from counting as
            // an Office bin.
            return path.EntityType == binType && path.IsOfficePath();
        }

        /// <summary>
        /// The bin of a tenant is built, not read: its id joins the tenant id and the well-known recycle bin id.
        /// </summary>
        public GraphObject GetProps(IRequestPath path)
        {
            // Guid.Parse throws if the tenant id is not a GUID. With the "N" format each part is
            // 32 hex digits, so the id is 64 characters long.
            var tenantId = path.GetTenantId();
            return new msGraphRecycleBin()
            {
                name = "Recycle Bin",
                builtIn = true,
                managedSystemId = tenantId,
                id = Guid.Parse(tenantId).ToString("N") + WellKnownId.RecycleBin.ToString("N")
            };
        }

        public async Task RunActionAsync(ActionRequest request)
        {
            // The request path loses its last two segments and is joined with
            // "directory/deletedItems/". The result ends in a slash, ready for an item id.
            var deletedItems = string.Join("/", request.Path.GetSubPath(request.Path.SegmentCount-2).ToString(true), "directory/deletedItems/");

            if (request.Action == "getByIds")
            {
                EnsureArg.IsNotNull(request.Parameters);
                // A missing "ids" key leaves idsValue null. A value that is not an
                // IEnumerable<string> also becomes null through the "as" cast. Either way the
                // EnsureArg check below throws.
                request.Parameters.TryGetValue("ids", out var idsValue);
                request.Parameters.TryGetValue("objectType", out var baseObjectType);
                var ids = idsValue as IEnumerable<string>;
                EnsureArg.IsNotNull(ids);

                logger.Info($"Executing action {request.Action} Ids: {string.Join(" ", ids)}");
                var result = new List<GraphObject>();
                // Each id costs its own request, one after another, and the results keep the order
                // of the ids.
                foreach (var id in ids)
                {
                    var graphObject = await requestService.GetAsync(new [] { deletedItems, id });
                    result.Add(graphObject);
                }
                request.SetResult(result);
            }
            else if (request.Action == "undelete")
            {
                EnsureArg.IsNotNull(request.Parameters);

                request.Parameters.TryGetValue("id", out var idValue);
                request.Parameters.TryGetValue("objectType", out var baseObjectType);
                request.Parameters.TryGetValue("properties", out var nativeGraphObject);
                var id = idValue as string;
                EnsureArg.IsNotNull(id);

                logger.Info($"Executing action {request.Action} Id: {id}");
                // The restore action is addressed on the deleted item itself, as
                // {deletedItems}/{id}/microsoft.graph.restore.
                var result = await requestService.ExecuteActionAsync(GraphPath.Build(deletedItems, id, RestoreAction));
                request.SetResult(result);
            }
            else
            {
                // Only the two names above are accepted. Any other action, including a differently
                // cased one, ends here.
                throw new Common.Contracts.Exceptions.ActionNotFoundException(request.Action);
            }
        }

        public IRequestPath BuildPath(IRequestPath path)
        {
            // A path of four or fewer segments does not reach an item type below the bin, so it
            // stays as it is.
            if (path.SegmentCount < 5)
            {
                return path;
            }

            // Segment 4 names the kind of deleted object. AsElementType turns a collection type
            // into its item type, so a cast on directory/deletedItems gets a single entity type
            // name.
            var itemType = path.GetSegment(4).EdmType.AsElementType().FullTypeName();
            var prefix = "directory/deletedItems/" + itemType;
            var prefixSegments = queryFactory.CreatePath(prefix, graphModel).GetSegments();
            var pathSegments = new List<ODataPathSegment>(prefixSegments);
            pathSegments.AddRange(path.GetSegments().Skip(5));
            var uri = new ODataUri { Path = new ODataPath(pathSegments) };

            // The segments are written out as a URL with slash key delimiters and parsed again
            // against the Graph model. The returned path is therefore built from Graph types.
            var newUrl = uri.BuildUri(ODataUrlKeyDelimiter.Slash);
            return queryFactory.CreatePath(newUrl.OriginalString, graphModel);
        }
    }
}
