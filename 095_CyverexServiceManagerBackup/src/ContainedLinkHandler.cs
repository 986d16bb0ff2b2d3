/*
 * Restores links marked as contained by handing each one to the contained restorer instead of
 * building a link pair. The stored or live link's original path is the key: the restorer is asked
 * for contained info on that path, and it restores or deletes only when info comes back. A path
 * without such info is skipped with no report. These overrides do not call the base create and
 * delete steps, so they add no failure reporting, and any exception reaches the caller.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class ContainedLinkHandler : DefaultLinkHandler
    {
        /// <summary>
        /// Stored here as well as in the base class because the base keeps its copies private.
        /// </summary>
        private readonly ILog logger;
        private readonly IContainedRestorer containedRestorer;

        public ContainedLinkHandler(IContainedRestorer containedRestorer, IQueryFactory queryFactory, ILiveObjectAccessor liveObjectAcessor, IAnnotationLookup annotationLookup, 
            IHybridService hybridService, IHistoryService historyService, IRequestService requestService, IRestoreTracker tracker, IEntityAdapter entityAdapter,
            IReaderFactory readerFactory, ILinkLookupService linkLookupService, ILog logger
            ) : base(queryFactory, liveObjectAcessor, annotationLookup, hybridService, historyService, requestService, tracker, entityAdapter, readerFactory, linkLookupService, logger)
        {
            this.logger = logger;
            this.containedRestorer = containedRestorer;
        }

        public override Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            // Responsibility depends only on the link's Contained flag; the two objects are not
            // examined.
            return Task.FromResult(linkInfo.Contained);
        }

        public override async Task CreateLinkAsync(
            GraphObject storedLink, 
            GraphObject parentLiveObject,
            LinkPropInfo linkInfo, 
            RestoreContext restoreCtx)
        {
            // The stored link's original path both selects the contained info and tells
            // RestoreAsync what to rebuild under the live parent.
            var originalPath = storedLink.GetOriginalPath();

            var containedInfo = containedRestorer.GetContainedInfo(originalPath);

            // A null lookup means the restorer does not know this path, so nothing is created and
            // nothing is reported.
            if (containedInfo != null)
            {
                await containedRestorer.RestoreAsync(originalPath, parentLiveObject, restoreCtx);
            }
        }

        public override async Task DeleteLinkAsync(
            GraphObject liveLink, 
            GraphObject parentLiveObject,
            LinkPropInfo linkInfo, 
            RestoreContext restoreCtx)
        {
            // Deletion uses the live link's original path, so it matches only live objects the
            // restorer has info for.
            var originalPath = liveLink.GetOriginalPath();

            var containedInfo = containedRestorer.GetContainedInfo(originalPath);

            if (containedInfo != null)
            {
                await containedRestorer.DeleteAsync(originalPath, parentLiveObject, restoreCtx);
            }
        }
    }
}
