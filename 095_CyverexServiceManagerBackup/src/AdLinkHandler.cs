/*
 * Adds Active Directory handling on top of the default link restore. It claims any link where
 * either end is a directory object, and it retries link creation for up to one minute when the
 * directory rejects the group or account type. It treats a member that is already gone on deletion
 * as a warning rather than a failure. It reads live links through a server-side getLinks action
 * instead of the default property read.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Backup
{
    public class AdLinkHandler : DefaultLinkHandler
    {
        /// <summary>
        /// Stored here as well as in the base class because the base keeps its copies private.
        /// </summary>
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IEntityAdapter entityAdapter;

        public AdLinkHandler(
            IQueryFactory queryFactory, 
            ILiveObjectAccessor liveObjectAcessor, 
            IAnnotationLookup annotationLookup, 
            IHybridService hybridService, 
            IHistoryService historyService, 
            IRequestService requestService, 
            IRestoreTracker tracker, 
            IEntityAdapter entityAdapter,
            IReaderFactory readerFactory, 
            ILinkLookupService linkLookupService,
            ILog logger) : base(queryFactory, liveObjectAcessor, annotationLookup, hybridService, historyService, requestService, tracker, entityAdapter, readerFactory, linkLookupService, logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.entityAdapter = entityAdapter;
        }

        /// <summary>
        /// C# binds &amp;&amp; tighter than ||, so this is true when the child is a directory
        /// object or when the parent is, and a null side never matches.
        /// </summary>
        public override Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            return Task.FromResult(childObject != null && childObject.IsDirectoryObject() || parentObject != null && parentObject.IsDirectoryObject());
        }

        /// <summary>
        /// Wraps the base link step in a retry loop that only InvalidGroupTypeException and
        /// WrongAccountTypeException re-enter; other exceptions leave at once.
        /// </summary>
        protected override async Task LinkObjectsAsync(LinkPair linkPair, RestoreContext restoreCtx)
        {
            // The deadline is fixed once, before the first try, so time spent in the existence
            // checks and the one-second pauses all counts against the same minute.
            var waitStop = DateTime.UtcNow + TimeSpan.FromMinutes(1);
            var attempt = 0;

            while (true)
            {
                try
                {
                    await base.LinkObjectsAsync(linkPair, restoreCtx);
                    break;
                }
                catch (Exception e) when (e is InvalidGroupTypeException || e is WrongAccountTypeException)
                {
                    // attempt starts at 0 and grows only after a failed try, so the first failure
                    // logs (0).
                    logger.Warn($"Ad link creation failed ({attempt}). Error: {e.Message}");

                    // Once the minute has passed, the last type error is rethrown to
                    // CreateLinkAsync in the base, which reports it as a failed link.
                    if (DateTime.UtcNow > waitStop) throw;

                    // True only when neither the left path nor the right path exists; in that case
                    // the error is rethrown straight away instead of waiting.
                    var isExists = (!await requestService.ExistsAsync(linkPair.LeftPath) 
                                     && !await requestService.ExistsAsync(linkPair.RightPath));

                    if (isExists) throw;

                    // The pause between tries; if each check returns quickly, this allows roughly
                    // sixty tries before the deadline.
                    await Task.Delay(1000);
                }

                attempt++;
            }
        }

        /// <summary>
        /// A MemberNotFoundException is logged and swallowed, so DeleteLinkAsync records neither a
        /// failure nor, when the tracker throws it, a success.
        /// </summary>
        protected override async Task UnLinkObjectsAsync(LinkPair linkPair, RestoreContext restoreCtx)
        {
            try
            {
                await base.UnLinkObjectsAsync(linkPair, restoreCtx);
            }
            catch (MemberNotFoundException e)
            {
                logger.Warn($"Ad link deletion failed. Error: {e.Message}");
            }
        }

        /// <summary>
        /// Asks the server for the links through the getLinks action on the entity's original path,
        /// reading only id, objectPath and objectName, with the global catalog switch set.
        /// </summary>
        public override async Task<List<GraphObject>> GetLiveLinksAsync(GraphObject entity, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            var linkProperties = new[] { "id", "objectPath", "objectName" };
            var linkPath = GraphPath.Build(entity.GetOriginalPath(), "cyverex.graph.getLinks");

            var actionRequestData = new Dictionary<string, object>
            {
                { "linkProperty", linkPropInfo.Property },
                { "properties", linkProperties },
                { "useGlobalCatalog", true }
            };

            // The result is cast with as, then adapted into GraphObject entries for the caller.
            var entities = await requestService.ExecuteActionAsync(linkPath.ToString(), actionRequestData, ExecutionFlow.Active, null) as IEnumerable<GraphObject>;
            return entityAdapter.AdaptEntities(entities);
        }
    }
}
