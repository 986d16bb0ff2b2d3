/*
 * Keeps link restore from touching membership of dynamic groups. The handler claims a members link
 * whose parent is a dynamic group and a memberOf link whose child is one. It then reports the
 * property as skipped with a warning. ConfirmRestoreAsync stops restoring members on such a group.
 * BuildLinkPairAsync returns a skipped pair for memberOf into such a group and null in all other
 * cases, which the base create and delete steps treat as nothing to do.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Ensure.That;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Backup
{
    public class DynamicLinkHandler : DefaultLinkHandler
    {
        /// <summary>
        /// Stored here as well as in the base class because the base keeps its copies private.
        /// </summary>
        private readonly ILog logger;

        public DynamicLinkHandler(IQueryFactory queryFactory, ILiveObjectAccessor liveObjectAcessor, IAnnotationLookup annotationLookup, IHybridService hybridService, IHistoryService historyService, IRequestService requestService, IRestoreTracker tracker, IEntityAdapter entityAdapter, IReaderFactory readerFactory, ILinkLookupService linkLookupService, ILog logger) : base(queryFactory, liveObjectAcessor, annotationLookup, hybridService, historyService, requestService, tracker, entityAdapter, readerFactory, linkLookupService, logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The null checks cover calls where only one side is known; &amp;&amp; binds tighter than
        /// ||.
        /// </summary>
        public override Task<bool> IsResponsibleAsync(GraphObject childObject, GraphObject parentObject, LinkPropInfo linkInfo, RestoreContext restoreCtx)
        {
            return Task.FromResult(childObject != null && IsDynamicMemberOf(linkInfo, childObject) || parentObject != null && IsDynamicMembers(linkInfo, parentObject));
        }

        /// <summary>
        /// Reports a skip with a warning and returns false when the parent is a dynamic group and
        /// the property is members.
        /// </summary>
        public override async Task<bool> ConfirmRestoreAsync(GraphObject parentObject, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            var dynamic = IsDynamicMembers(linkPropInfo, parentObject);

            if (dynamic)
            {
                var message = string.Format(Messages.Restore_IgnoreDynamicMembers, parentObject.GetObjectName());
                await context.ReportSkippedPropsAsync(new RestoreReportItem(parentObject, false), new[] { linkPropInfo.Property }, message, severity.warning);
            }

            return !dynamic;
        }

        /// <summary>
        /// Claimed memberOf links are turned into a skipped pair with the group as the left object;
        /// the skip is reported under members on the group.
        /// </summary>
        public override async Task<LinkPair> BuildLinkPairAsync(GraphObject parentObject, GraphObject childObject, bool creation, LinkPropInfo linkPropInfo, RestoreContext context)
        {
            if (IsDynamicMemberOf(linkPropInfo, childObject))
            {
                var message = string.Format(Messages.Restore_IgnoreDynamicMembers, childObject.GetObjectName());
                await context.ReportSkippedPropsAsync(new RestoreReportItem(childObject, false), new[] { "members" }, message, severity.warning);
                // The trailing true makes the base CreateLinkAsync and DeleteLinkAsync stop at
                // their Ignore check, so nothing is linked and no failure is reported.
                return new LinkPair(childObject, parentObject, "memberOf", false, true);
            }

            // Null makes the base flows return without linking or reporting, as happens for a
            // members link that ConfirmRestoreAsync let through.
            return null;
        }

        private static bool IsDynamicMemberOf(LinkPropInfo linkPropInfo, GraphObject childObject)
        {
            return linkPropInfo.Property.Equals("memberOf", StringComparison.OrdinalIgnoreCase) && IsDynamicGroup(childObject);
        }

        private static bool IsDynamicMembers(LinkPropInfo linkPropInfo, GraphObject parentObject)
        {
            return linkPropInfo.Property.Equals("members", StringComparison.OrdinalIgnoreCase) && IsDynamicGroup(parentObject);
        }

        /// <summary>
        /// The type name is compared without regard to case, but each groupTypes entry must equal
        /// DynamicMembership exactly, case included.
        /// </summary>
        private static bool IsDynamicGroup(GraphObject entity)
        {
            if (!entity.GetObjectType().Equals("microsoft.graph.group", StringComparison.OrdinalIgnoreCase)) return false;

            // A group with no groupTypes value is taken as not dynamic.
            var groupTypes = entity.Get<System.Collections.Generic.IEnumerable<string>>("groupTypes", null);

            if (groupTypes == null) return false;

            return groupTypes.Any(item => item.Equals("DynamicMembership"));
        }
    }
}
