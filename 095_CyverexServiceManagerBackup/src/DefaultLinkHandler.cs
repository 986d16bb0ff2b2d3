/*
 * Carries out link restore as a general default that specialized handlers extend. To create a link
 * it makes the stored child object live, builds a LinkPair and links it through the restore
 * tracker. To delete one it builds a pair from the live objects and unlinks it. Every failure in
 * create and delete is caught and reported to the restore context instead of being thrown.
 * Building a pair chooses the direction: a back link is flipped so the child is the left side. For
 * synced objects with a synced-property annotation, both ends are swapped for their on-premises
 * objects.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Exceptions;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    /// <summary>
    /// Subclasses change behavior through the virtual methods, while the shared flows in
    /// CreateLinkAsync and DeleteLinkAsync stay here.
    /// </summary>
    public class DefaultLinkHandler : ILinkRestoreHandler
    {
        private readonly ILog logger;
        private readonly IAnnotationLookup annotationLookup;
        private readonly IHybridService hybridService;
        private readonly IHistoryService historyService;
        private readonly IQueryFactory queryFactory;
        private readonly ILiveObjectAccessor liveAcessor;
        private readonly IRequestService requestService;
        private readonly IRestoreTracker tracker;
        private readonly IEntityAdapter entityAdapter;
        private readonly IReaderFactory readerFactory;
        private readonly ILinkLookupService linkLookupService;

        public DefaultLinkHandler(IQueryFactory queryFactory, ILiveObjectAccessor liveObjectAcessor, IAnnotationLookup annotationLookup, IHybridService hybridService, IHistoryService historyService, IRequestService requestService, IRestoreTracker tracker, IEntityAdapter entityAdapter, IReaderFactory readerFactory, ILinkLookupService linkLookupService, ILog logger)
        {
            this.logger = logger;
            this.queryFactory = queryFactory;
            this.annotationLookup = annotationLookup;
            this.hybridService = hybridService;
            this.historyService = historyService;
            this.requestService = requestService;
            this.liveAcessor = liveObjectAcessor;
            this.entityAdapter = entityAdapter;
            this.tracker = tracker;
            this.readerFactory = readerFactory;
            this.linkLookupService = linkLookupService;
        }

        /// <summary>
        /// The default claims every link; narrower handlers override this to claim only their
        /// cases.
        /// </summary>
        public virtual Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returning true lets the link property be restored; subclasses return false to skip it.
        /// </summary>
        public virtual Task<bool> ConfirmRestoreAsync(GraphObject parentObject, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Steps run in order: restore the linked object, build the pair, then link. Errors from
        /// any step end up in the catch, so the restore goes on with the next link.
        /// </summary>
        public virtual async Task CreateLinkAsync(GraphObject storedLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            LinkPair linkPair = null;

            try
            {
                var protectedChildObject = await RestoreLinkedObjectAsync(storedLink, restoreCtx);
                linkPair = await BuildLinkPairAsync(parentLiveObject, protectedChildObject.Live, true, linkInfo, restoreCtx);

                // A null pair or one marked Ignore is a deliberate skip: nothing is linked and
                // nothing is reported.
                if (linkPair == null || linkPair.Ignore) return;

                await LinkObjectsAsync(linkPair, restoreCtx);
            }
            catch (Exception e)
            {
                // A failure before the pair exists is reported against the parent and the link
                // property, because no right-hand object name is known yet; the final true marks
                // it as a creation.
                if (linkPair != null)
                {
                    await restoreCtx.ReportFailedLinkAsync(linkPair.Property, new RestoreReportItem(linkPair), e, linkPair.RightObjectName, true);
                }
                else
                {
                    await restoreCtx.ReportFailedLinkAsync(linkInfo.Property, new RestoreReportItem(parentLiveObject, false), e, null, true);
                }

                logger.Info($"Failed to create a link {linkInfo.Property} : {e.Message}");
            }
        }

        /// <summary>
        /// Works like CreateLinkAsync without restoring any object, because the link and parent are
        /// already live; failures are reported with a final false for deletion.
        /// </summary>
        public virtual async Task DeleteLinkAsync(GraphObject liveLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            LinkPair linkPair = null;

            try
            {
                linkPair = await BuildLinkPairAsync(parentLiveObject, liveLink, false, linkInfo, restoreCtx);

                if (linkPair == null || linkPair.Ignore) return;

                await UnLinkObjectsAsync(linkPair, restoreCtx);
            }
            catch (Exception e)
            {
                // When Property is null, the log falls back to ReversedProperty.
                logger.Warn($"Failed to delete a link {linkInfo.Property ?? linkInfo.ReversedProperty}. Parent: {parentLiveObject} Child: {liveLink}", e);

                if (linkPair != null)
                {
                    await restoreCtx.ReportFailedLinkAsync(linkPair.Property, new RestoreReportItem(linkPair), e, linkPair.RightObjectName, false);
                }
                else
                {
                    await restoreCtx.ReportFailedLinkAsync(linkInfo.Property, new RestoreReportItem(parentLiveObject, false), e, null, false);
                }
            }
        }

        /// <summary>
        /// Deletions of forward links are limited to children whose type the history service knows
        /// about; everything else goes to GetLinkPathsAsync.
        /// </summary>
        public virtual async Task<LinkPair> BuildLinkPairAsync(GraphObject parentObject, GraphObject childObject, bool creation, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            if (!creation && !linkPropInfo.IsBackLink)
            {
                // A lookup error counts as not protected, so a failing history service causes
                // deletions to be skipped, not forced.
                var isProtected = await IsObjectProtectedAsync(childObject);

                if (!isProtected)
                {
                    logger.Warn($"Ignoring link deletion. Property: {linkPropInfo.Property} Parent: {parentObject} Child: {childObject}");
                    // Returned in place of the resolved paths; the trailing true matches the
                    // logged Ignoring, so the callers stop at their Ignore check.
                    return new LinkPair(parentObject, childObject, linkPropInfo.Property, parentObject.IsSynced(), true);
                }
            }

            return await GetLinkPathsAsync(childObject, linkPropInfo, parentObject);
        }

        /// <summary>
        /// Default read with no selected properties and no extra headers.
        /// </summary>
        public virtual Task<List<GraphObject>> GetLiveLinksAsync(GraphObject entity, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            return GetLiveLinksAsync(entity, linkPropInfo, null, context, null);
        }

        /// <summary>
        /// Brings the stored child object to life in a child restore context, so the access uses
        /// that context's allowed flags rather than the parent's.
        /// </summary>
        protected async Task<ProtectedObject> RestoreLinkedObjectAsync(GraphObject storedLink, RestoreContext restoreCtx)
        {
            var objectRestoreCtx = restoreCtx.CreateChild();
            var accessFlags = objectRestoreCtx.AllowedAccessFlags;

            // The entity type comes from parsing the stored original path and names the type that
            // the accessor looks up by id.
            var restorePath = queryFactory.CreatePath(storedLink.GetOriginalPath());
            var linkObjectType = restorePath?.EntityType;

            try
            {
                return await liveAcessor.AccessAsync(linkObjectType.FullTypeName(), storedLink.GetId(), objectRestoreCtx, accessFlags);
            }
            catch (StatusCodeException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // With no access flags allowed, the object may not be recreated, so a not-found
                // becomes a ReferencedObjectNotFoundException naming the object and its type; any
                // other not-found is rethrown as is.
                if (accessFlags == 0)
                    throw new ReferencedObjectNotFoundException(storedLink.GetObjectName(), linkObjectType.Name, e);

                throw;
            }
        }

        protected virtual async Task LinkObjectsAsync(LinkPair linkPair, RestoreContext restoreCtx)
        {
            try
            {
                // Success is reported only after the tracker has linked.
                await tracker.LinkAsync(linkPair, restoreCtx);
                await restoreCtx.ReportSucceedLinkAsync(linkPair.Property, new RestoreReportItem(linkPair), linkPair.RightObjectName);
            }
            catch (ConflictException ce)
            {
                // A conflict means the link already exists; it is logged and neither success nor
                // failure is reported.
                logger.Warn($"The link already exists. Left: {linkPair.LeftObject} Right: {linkPair.RightObject} Message: {ce.Message}");
            }
        }

        protected virtual async Task UnLinkObjectsAsync(LinkPair linkPair, RestoreContext restoreCtx)
        {
            // If the tracker throws, no success is reported and the exception goes up to
            // DeleteLinkAsync.
            await tracker.UnLinkAsync(linkPair, restoreCtx);
            await restoreCtx.ReportSucceedLinkAsync(linkPair.Property, new RestoreReportItem(linkPair), linkPair.RightObjectName, false);
        }

        private async Task<bool> IsObjectProtectedAsync(GraphObject liveObject)
        {
            try
            {
                // Protected means the history service returns entity info for the object's type.
                return await historyService.GetEntityInfoAsync(liveObject.GetObjectType()) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Orders the pair and picks the property. A back link with a reversed property puts the
        /// child on the left and uses ReversedProperty; otherwise the parent is left and Property
        /// is used.
        /// </summary>
        private async Task<LinkPair> GetLinkPathsAsync(GraphObject childLiveObject, LinkPropInfo linkInfo, GraphObject parentLiveObject)
        {
            LinkPair linkPair;
            string hybridProperty;

            if (linkInfo.IsBackLink && linkInfo.ReversedProperty != null)
            {
                // The synced-property annotation is looked up on the type of whichever object will
                // be the left side.
                hybridProperty = annotationLookup.GetSyncedProperty(childLiveObject.GetObjectType(), linkInfo.ReversedProperty);

                // On-premises links are used only when the left object is synced and its type maps
                // the property; both ends are then replaced by their live on-premises objects, and
                // the fourth argument is true.
                if (childLiveObject.IsSynced() && hybridProperty != null)
                {
                    var leftOnPremObject = await hybridService.FindLiveOnPremObjectAsync(childLiveObject);
                    var rightOnPremObject = await hybridService.FindLiveOnPremObjectAsync(parentLiveObject);
                    linkPair = new LinkPair(leftOnPremObject, rightOnPremObject, hybridProperty, true);
                    logger.Info($"On-Prem links detected (reversed). Left: {leftOnPremObject} Right: {rightOnPremObject} Name: {linkPair.LeftObjectName}");
                }
                else
                {
                    // A back link stored as a reversed property, for example ReversedProperty
                    // members, becomes (child, parent, members).
                    linkPair = new LinkPair(childLiveObject, parentLiveObject, linkInfo.ReversedProperty, false);
                }
            }
            else
            {
                hybridProperty = annotationLookup.GetSyncedProperty(parentLiveObject.GetObjectType(), linkInfo.Property);

                if (parentLiveObject.IsSynced() && hybridProperty != null)
                {
                    var leftOnPremObject = await hybridService.FindLiveOnPremObjectAsync(parentLiveObject);
                    var rightOnPremObject = await hybridService.FindLiveOnPremObjectAsync(childLiveObject);
                    linkPair = new LinkPair(leftOnPremObject, rightOnPremObject, hybridProperty, true);
                    logger.Info($"On-Prem links detected. Left: {leftOnPremObject} Right: {rightOnPremObject} Name: {linkPair.LeftObjectName}");
                }
                else
                {
                    // A plain cloud link, used also for back links that have no ReversedProperty.
                    linkPair = new LinkPair(parentLiveObject, childLiveObject, linkInfo.Property, false);
                }
            }

            return linkPair;
        }

        /// <summary>
        /// Reads the link property as a navigation path under the entity's original path,
        /// optionally limited to props and sent with extra headers.
        /// </summary>
        protected virtual async Task<List<GraphObject>> GetLiveLinksAsync(GraphObject entity, LinkPropInfo linkPropInfo, IEnumerable<string> props, RestoreContext context, IDictionary<string, StringValues> headers)
        {
            List<GraphObject> entities;

            try
            {
                var linkPath = GraphPath.Build(entity.GetOriginalPath(), linkPropInfo.Property);
                // ReadAllAsync returns every result of the link path before the entities are
                // adapted.
                var entitiesVal = await readerFactory.CreateReader(linkPath.ToString(), null, props, headers: headers).ReadAllAsync();
                entities = entityAdapter.AdaptEntities(entitiesVal);
            }
            catch (StatusCodeException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                logger.Warn($"Unable to retrieve links {linkPropInfo.Property} Headers: {headers != null} Object: {entity} Error: {e.Message}");
                // A missing path is taken as having no links, so callers see an empty list.
                entities = new List<GraphObject>();
            }
            catch (Exception e)
            {
                logger.Error($"Unable to retrieve links {linkPropInfo.Property} Headers: {headers != null} Object: {entity} Error: {e.Message}");
                // Every other error is logged at error level and rethrown to the caller.
                throw;
            }

            return entities;
        }
    }
}
