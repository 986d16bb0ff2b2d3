/*
 * Turns a request path from the system's own address space into the path that Graph itself
 * expects. Translate first asks the entity translator for native segments with the key prefixes
 * removed. It then builds one of two shapes. A recycle-bin item is re-rooted under a type cast on
 * directory/deletedItems. Anything else keeps its segments after the system prefix. Both shapes
 * are handed to the query factory to become a new request path.
 */
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using EnsureThat;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Providers
{
    public class PathTranslator : IPathTranslator
    {
        private readonly IEdmModel graphModel;
        private readonly IQueryFactory queryFactory;
        private readonly IEntityTranslator entityTranslator;
        private readonly ODataPathSegment[] deletedSegments;

        public PathTranslator(IQueryFactory queryFactory, IMsGraphSchema graphSchema, IEntityTranslator entityTranslator)
        {
            this.graphModel = graphSchema.GetModel();
            this.queryFactory = queryFactory;
            this.entityTranslator = entityTranslator;
            // Parsed once against the Graph model and reused by every call to BuilDeletedPath.
            deletedSegments = this.queryFactory.CreatePath("directory/deletedItems", this.graphModel).GetSegments();
        }
        /// <summary>
        /// Drops the system's own prefix (msGraph/tenants/{id}); an item of the tenant's recycle bin is
        /// addressed under directory/deletedItems/{type} instead. Keys lose their system id prefix first.
        /// </summary>
        public IRequestPath Translate(IRequestPath path)
        {
            EnsureArg.IsNotNull(path, nameof(path));

            var segments = entityTranslator.ToNativePath(path.GetSegments());
            if (path.IsOfficeRecycleBinPath())
            {
                return BuilDeletedPath(segments, path.GetOfficeBinEntitySetType());
            }

            return BuildCommonPath(segments);
        }

        private IRequestPath BuildCommonPath(ODataPathSegment[] segments)
        {
            // With msGraph/tenants/{id}/users/{key}, the first three segments are dropped, which
            // leaves users/{key}.
            var result = queryFactory.CreatePath(new ODataPath(segments.Skip(3)));
            return result;
        }

        public IRequestPath BuilDeletedPath(ODataPathSegment[] segments, IEdmEntityType deletedType)
        {
            // The cast needs the navigation source of the deletedItems segment. It is null if the
            // last prefix segment is not a navigation property.
            var deletedItemsNav = (deletedSegments.LastOrDefault() as NavigationPropertySegment)?.NavigationSource;
            var entityTypeName = deletedType?.FullTypeName();
            // The type is looked up by full name in the Graph model, not in the system schema, so
            // that the cast segment refers to a Graph type.
            var graphObjectType = graphModel.FindType(entityTypeName) as IEdmEntityType;

            var result = deletedSegments.Append(new TypeSegment(graphObjectType, deletedItemsNav));
            // The first five native segments stand for the system's own prefix and the bin entry.
            // Only what follows them is carried past the type cast.
            result = result.Concat(segments.Skip(5));
            return queryFactory.CreatePath(new ODataPath(result));
        }
    }
}
