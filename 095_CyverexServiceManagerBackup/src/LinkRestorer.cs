/*
 * Restores a link property on a live object, either to match a stored snapshot or by reversing one
 * history record, and hands each actual link change to a pluggable handler. PrepareRestoreAsync
 * reads the stored links under the object's path, optionally replaying history records, and
 * RestoreLinksAsync compares them with the live links by original id, creating missing ones and
 * deleting extra ones. RestoreRecordLinksAsync instead re-adds what the record removed and removes
 * what it added. Handler order matters: every handler must confirm a restore, and the first one
 * that claims responsibility performs the work.
 */
using log4net;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public class LinkRestorer : ILinkRestorer
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IReaderFactory readerFactory;
        private readonly IRecordsReplay recordsReplay;
        private readonly ILinkLookupService linkLookupService;
        private readonly IEntityAdapter entityAdapter;
        /// <summary>
        /// Filled once in the constructor; its order decides which handler wins when several claim
        /// the same link.
        /// </summary>
        private readonly ILinkRestoreHandler[] handlers;
        private readonly ILastStateReader lastStateReader;


        public LinkRestorer(
                            IRequestService requestService, 
                            IReaderFactory readerFactory, 
                            IRecordsReplay recordsReplay, 
                            ILinkLookupService linkLookupService, 
                            IEntityAdapter entityAdapter,
                            ILastStateReader lastStateReader,
                            IFactory<ILinkRestoreHandler> handlers,
                            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.readerFactory = readerFactory;
            this.recordsReplay = recordsReplay;
            this.linkLookupService = linkLookupService;
            this.entityAdapter = entityAdapter;
            this.lastStateReader = lastStateReader;
            this.handlers = handlers.GetInstances().ToArray();
        }

        public async Task RestoreLinksAsync(string linkProperty, GraphObject storedObject, GraphObject liveObject, 
            RestoreContext restoreCtx, IList<GraphObject> records = null)
        {
            var storedLinks = await PrepareRestoreAsync(linkProperty, storedObject, records);
            // A null result means the property is not a valid link for the object's type, so
            // nothing is restored; an empty list still proceeds and removes every live link.
            if (storedLinks is null)
                return;
            await RestoreLinksAsync(linkProperty, liveObject, storedLinks, restoreCtx);
        }


        public async Task RestoreLinksAsync(string linkProperty, GraphObject liveObject, IEnumerable<GraphObject> storedLinks, RestoreContext restoreCtx)
        {
            logger.Info($"Restoring link {linkProperty} Object:{liveObject}");

            var objectType = liveObject.GetObjectType();
            var linkInfo = linkLookupService.GetLinkInfo(objectType, linkProperty);

            if (!await ConfirmRestoreAsync(linkInfo, liveObject, restoreCtx))
                return;

            // Live links come from the responsible handler, and both loops below match items only
            // by original id, not by path or name.
            var liveLinks = await GetLiveLinksAsync(liveObject, linkInfo, restoreCtx);

            foreach (var link in storedLinks)
            {
                var storedId = link.GetOriginalId();
                if (!liveLinks.Any(item => item.GetOriginalId().Equals(storedId)))
                    await CreateLinkAsync(link, liveObject, linkInfo, restoreCtx);
                // For a single-valued link only the first stored item is considered, and the
                // method returns before the removal loop, so extra live links are never deleted in
                // that case. If the stored list is empty, this return is never reached and the
                // removal loop still runs.
                if (!linkInfo.ForwardMultiValued)
                    return;
            }

            // Runs only for multi-valued links or an empty stored list: any live link whose
            // original id is absent from the stored list is removed.
            foreach (var link in liveLinks)
            {
                var liveId = link.GetOriginalId();
                if (!storedLinks.Any(item => item.GetOriginalId().Equals(liveId)))
                    await DeleteLinkAsync(link, liveObject, linkInfo, restoreCtx);
            }
        }

        public async Task<IEnumerable<GraphObject>> PrepareRestoreAsync(string linkProperty, GraphObject storedObject, IList<GraphObject> records)
        {
            var objectType = storedObject.GetObjectType();
            if (!linkLookupService.IsValidLink(objectType, linkProperty))
                return null;

            logger.Info($"Preparing link {linkProperty} restore. Object:{storedObject}");

            // Links are stored as children of the object, for example object path a/b with
            // property members gives a/b/members.
            var path = string.Join("/", storedObject.GetObjectPath(), linkProperty);

            // Only the identity fields listed here are read for each link; the full state of a
            // link target is loaded later, in CreateLinkAsync.
            var reader = readerFactory.CreateReader(path, null, new[] { "id", "originalId", "originalObjectPath", "objectName", "objectType" });
            var storedLinks = await reader.ReadAllAsync();

            // The history records are given the read links for this property before the list is
            // returned, so the result reflects those records as well.
            if (records is not null)
                await recordsReplay.ApplyLinkChangesAsync(storedLinks, records, linkProperty);

            logger.Info($"Built {storedLinks.Count} stored linked items. Object:{storedObject} Link: {linkProperty}");

            return storedLinks;
        }


        public async Task RestoreRecordLinksAsync(string linkProperty, GraphObject liveObject, GraphObject record, RestoreContext restoreCtx)
        {
            await recordsReplay.ApplyObjectHistoryAsync(record, linkProperty);

            // The names are reversed on purpose: what the record added is removed and what it
            // removed is added, which undoes the recorded change. When the record has neither
            // entry, nothing is done.
            var linksToRemove = record.GetAsGraphCollection(HistoryRecordProps.MakeAdded(linkProperty));
            var linksToAdd = record.GetAsGraphCollection(HistoryRecordProps.MakeRemoved(linkProperty));
            if (linksToRemove is null && linksToAdd is null)
                return;

            logger.Info($"Restoring link {linkProperty} Live object:{liveObject} Record: {record}");

            var nestedType = record.GetNestedType();
            var linkInfo = linkLookupService.GetLinkInfo(nestedType, linkProperty);
            if (!await ConfirmRestoreAsync(linkInfo, liveObject, restoreCtx))
                return;

            var singleValued = !linkInfo.ForwardMultiValued;
            var liveLinks = await GetLiveLinksAsync(liveObject, linkInfo, restoreCtx);

            if (linksToAdd is not null)
            {
                foreach (var add in linksToAdd)
                {
                    logger.Info($"Adding link {add}");

                    var addedId = add.GetOriginalId();
                    if (!liveLinks.Any(item => item.GetOriginalId().Equals(addedId)))
                    {
                        await CreateLinkAsync(add, liveObject, linkInfo, restoreCtx);
                    }
                    else
                    {
                        // A link already present is not created again, only reported as skipped.
                        await restoreCtx.ReportSkippedLinkAsync(linkProperty, new RestoreReportItem(liveObject), add.GetObjectName(), true);
                    }
                    // A single-valued link takes only its first added item, and returning here
                    // also skips the whole removal section.
                    if (singleValued)
                        return;
                }
            }

            if (linksToRemove is not null)
            {
                foreach (var remove in linksToRemove)
                {
                    if (singleValued)
                    {
                        // For a single-valued link the removed item's id is not checked; whatever
                        // link is live is deleted, and an empty live list is reported as skipped.
                        if (liveLinks.Any())
                        {
                            await DeleteLinkAsync(liveLinks.First(), liveObject, linkInfo, restoreCtx);
                        }
                        else
                        {
                            await restoreCtx.ReportSkippedLinkAsync(linkProperty, new RestoreReportItem(liveObject), remove.GetObjectName());
                        }
                    }
                    else
                    {
                        var removedId = remove.GetOriginalId();
                        if (liveLinks.Any(x => x.GetOriginalId().Equals(removedId)))
                        {
                            // The record item is passed rather than the matching live item;
                            // DeleteLinkAsync loads the live object by its original path before
                            // deleting, so either one leads to the same target.
                            await DeleteLinkAsync(remove, liveObject, linkInfo, restoreCtx);
                        }
                        else
                        {
                            await restoreCtx.ReportSkippedLinkAsync(linkProperty, new RestoreReportItem(liveObject), remove.GetObjectName());
                        }
                    }
                }
            }
        }

        private async Task CreateLinkAsync(GraphObject storedLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            logger.Info($"Creating a link {linkInfo.Property} Left: {parentLiveObject} Right: {storedLink}");

            // The link is replaced by its last known state, read by type and id, so the handler
            // receives full data rather than the few identity fields read from storage.
            storedLink = await lastStateReader.ReadAsync(storedLink.GetObjectType(), storedLink.GetId());

            var handler = await GetHandlerAsync(storedLink, parentLiveObject, linkInfo, restoreCtx);
            await handler.CreateLinkAsync(storedLink, parentLiveObject, linkInfo, restoreCtx);
        }

        private async Task DeleteLinkAsync(GraphObject liveLink, GraphObject parentLiveObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            logger.Info($"Removing a link {linkInfo.Property} Left: {parentLiveObject} Right: {liveLink}");

            // The link is reloaded from the live service by its original path and adapted before
            // any handler is chosen, so the choice is made on current data.
            liveLink = entityAdapter.AdaptEntity(await requestService.TryGetAsync(liveLink.GetOriginalPath()), false);

            var handler = await GetHandlerAsync(liveLink, parentLiveObject, linkInfo, restoreCtx);
            await handler.DeleteLinkAsync(liveLink, parentLiveObject, linkInfo, restoreCtx);
        }

        private async Task<bool> ConfirmRestoreAsync(LinkPropInfo linkInfo, GraphObject parentLiveObject, RestoreContext restoreContext)
        {
            // Every handler is asked in order and the first refusal stops the restore; with no
            // handlers at all the restore is confirmed.
            foreach (var handler in handlers)
            {
                if (!await handler.ConfirmRestoreAsync(parentLiveObject, linkInfo, restoreContext))
                {
                    logger.Info($"Link property {linkInfo.Property} restore is skipped for {parentLiveObject}");
                    return false;
                }
            }
            return true;
        }

        private async Task<ILinkRestoreHandler> GetHandlerAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, 
            RestoreContext restoreContext)
        {
            // The first handler that claims the pair wins, and no match throws NotFoundException
            // after logging both ends.
            foreach (var handler in handlers)
            {
                if (await handler.IsResponsibleAsync(childObject, parentObject, linkInfo, restoreContext))
                {
                    return handler;
                }
            }
            logger.Error($"No link restore handler was found. Link {linkInfo.Property} Left: {parentObject} Right: {childObject}");
            throw new NotFoundException();
        }


        private async Task<IList<GraphObject>> GetLiveLinksAsync(GraphObject entity, LinkPropInfo linkPropInfo, RestoreContext restoreContext)
        {
            foreach (var handler in handlers)
            {
                // A null child is passed, so each handler decides from the parent and the link
                // property alone.
                if (await handler.IsResponsibleAsync(null, entity, linkPropInfo, restoreContext))
                {
                    return await handler.GetLiveLinksAsync(entity, linkPropInfo, restoreContext);
                }
            }
            logger.Error($"No link restore handler was found. Link {linkPropInfo.Property} Entity: {entity}");
            throw new NotFoundException();
        }
    }
}
