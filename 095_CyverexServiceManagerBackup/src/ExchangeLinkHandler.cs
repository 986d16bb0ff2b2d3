/*
 * Handles group membership links where a mail group, as judged by the exchange helper, sits on
 * either end. The restorer picks it through IsResponsibleAsync. Its LinkObjectsAsync wraps the
 * base linking in a retry loop, since the Exchange side can report an object as not found for a
 * while. It retries once a second until the helper's wait timeout has passed or neither end of the
 * link exists any more.
 */
using log4net;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public class ExchangeLinkHandler : DefaultLinkHandler
    {
        private readonly ILog logger;
        private readonly IExchangeHelper exchangeHelper;
        private readonly IRequestService requestService;


        public ExchangeLinkHandler(IQueryFactory queryFactory, ILiveObjectAccessor liveObjectAcessor, IAnnotationLookup annotationLookup, 
            IHybridService hybridService, IHistoryService historyService, IRequestService requestService, IRestoreTracker tracker,
            IExchangeHelper exchangeHelper, IEntityAdapter entityAdapter, IReaderFactory readerFactory, ILinkLookupService linkLookupService, ILog logger)
            : base(queryFactory, liveObjectAcessor, annotationLookup, hybridService, historyService, requestService, tracker, entityAdapter, readerFactory, linkLookupService, logger)
        {
            this.logger = logger;
            this.exchangeHelper = exchangeHelper;
            this.requestService = requestService;
        }

        /// <summary>
        /// Each &amp;&amp; binds before the ||, so the link is claimed when the child is a mail
        /// group and the property is memberOf, or when the parent is a mail group and the property
        /// is members. When the restorer passes a null child to read live links, only the parent
        /// test can match.
        /// </summary>
        public override Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            return Task.FromResult(
                childObject is not null && IsExchangeMemberOf(linkInfo, childObject) || 
                parentObject is not null && IsExchangeMembers(linkInfo, parentObject));
        }

        protected override async Task LinkObjectsAsync(LinkPair linkPair, RestoreContext restoreCtx)
        {
            var waitStart = DateTime.UtcNow;
            var attempt = 0;
            while (true)
            {
                try
                {
                    await base.LinkObjectsAsync(linkPair, restoreCtx);
                    break;
                }
                catch (Office365.Exchange.Contracts.Exceptions.ExchangeObjectNotFoundException ex)
                {
                    logger.Warn($"Exchange link not found ({attempt}). Error: {ex.Message}");
                    // Elapsed time is counted from the first attempt, so with a 30 second timeout
                    // the first failure after 30 seconds is rethrown, however many attempts came
                    // before.
                    if ((DateTime.UtcNow - waitStart) > exchangeHelper.GetWaitTimeout())
                        throw;
                    // The error is rethrown only when both the left and the right path are gone;
                    // if either still exists, the loop waits and tries again.
                    if (!await requestService.ExistsAsync(linkPair.LeftPath) && !await requestService.ExistsAsync(linkPair.RightPath))
                        throw;
                    await Task.Delay(1000);
                }
                // The counter only appears in the warning log and sets no limit on retries.
                ++attempt;
            }
        }

        private bool IsExchangeMemberOf(LinkPropInfo linkPropInfo, GraphObject childObject)
        {
            return linkPropInfo.Property.Equals("memberOf", StringComparison.OrdinalIgnoreCase) && exchangeHelper.IsMailGroup(childObject);
        }

        private bool IsExchangeMembers(LinkPropInfo linkPropInfo, GraphObject parentObject)
        {
            return linkPropInfo.Property.Equals("members", StringComparison.OrdinalIgnoreCase) && exchangeHelper.IsMailGroup(parentObject);
        }

    }
}
