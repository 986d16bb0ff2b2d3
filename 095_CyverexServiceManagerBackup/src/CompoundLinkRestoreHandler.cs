/*
 * Checks the compound-link properties of directory objects being restored and drops links whose
 * target object cannot be found in the forest. OnPreUpdateAsync and OnPreCreateAsync keep only
 * directory-object types and pass them to ValidateLinksAsync. For each changed compound-link
 * property, it gathers the linked object ids and asks GetMissingObjectsAsync which of them the
 * forest lacks, using a getByIds action that also returns deleted objects. Each missing target
 * produces a warning in the restore context, and the whole property or only the affected values
 * are removed from the entity update in place. When the lookup fails or no forest id is found,
 * nothing counts as missing.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.Extensions.Primitives;
using log4net;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Backup;

public class CompoundLinkRestoreHandler : IRestoreHandler
{
    private readonly ILog logger;
    private readonly IQueryFactory queryFactory;
    private readonly IEdmEntityType directoryType;
    private readonly IRequestService requestService;
    /// <summary>
    /// Names of the properties, across the directoryObject type hierarchy, whose element type is
    /// the compoundLink structured type.
    /// </summary>
    private readonly string[] compoundLinkProps;


    public CompoundLinkRestoreHandler(
        ISchema schema,
        IQueryFactory queryFactory,
        IRequestService requestService,
        ILog logger
    )
    {
        this.logger = logger;
        this.requestService = requestService;
        this.queryFactory = queryFactory;

        var collectionType = schema.GetStructuredType("microsoft.ad.compoundLink");
        directoryType = schema.GetEntityType("microsoft.ad.directoryObject");
        // DistinctBy keeps one name when several types in the hierarchy expose a property with the
        // same name.
        compoundLinkProps = schema.GetTypeHierarchy(schema.GetEntityType("microsoft.ad.directoryObject"), true)
            .SelectMany(a => schema.GetProperties(a))
            .Where(a => a.Type.Definition.AsElementType() == collectionType)
            .DistinctBy(a => a.Name)
            .Select(a => a.Name)
            .ToArray();
    }

    public async Task OnPreUpdateAsync(UpdateTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        // compoundLinkProps was built only from the directoryObject hierarchy, so other types have
        // nothing to check.
        if (!target.ObjectType.IsEqualOrDerivedFrom(directoryType))
        {
            return;
        }

        await ValidateLinksAsync(target, entityUpdate, context);
    }

    public async Task OnPreCreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
    {
        if (!target.ObjectType.IsEqualOrDerivedFrom(directoryType))
        {
            return;
        }

        await ValidateLinksAsync(target, entityUpdate, context);
    }

    private async Task ValidateLinksAsync(RestoreTarget target, EntityUpdate entityUpdate,
        RestoreContext context)
    {
        // Intersect yields names from the changed properties, so the later Get, Set and
        // RemoveValue calls use that casing.
        var changedProps = entityUpdate.ChangedProps.GetPropertyNames().Intersect(compoundLinkProps, StringComparer.OrdinalIgnoreCase);
        foreach (var compLinkName in changedProps)
        {
            // A single-valued link is one wrapper object whose target sits under "object".
            if (entityUpdate.ChangedProps.Get(compLinkName) is GraphObject singleVal)
            {
                var linkedItem = singleVal.Get("object") as GraphObject;
                var linkedItemId = linkedItem?.GetId();
                // A link with no target object or id is left in the update unchecked.
                if (linkedItem == null || linkedItemId == null)
                {
                    continue;
                }

                var missingIds = await GetMissingObjectsAsync(new[] { linkedItemId }, target);
                if (missingIds.Any())
                {
                    await context.ReportWarningAsync(
                        new RestoreReportItem(target.LastState), string.Format(
                            Messages.Restore_IgnoredCompundLink, compLinkName,
                            linkedItem.GetObjectName()));

                    // The only value points to a missing object, so the whole property is dropped.
                    entityUpdate.RemoveValue(compLinkName);
                }
            }
            else if (entityUpdate.ChangedProps.GetAsGraphCollection(compLinkName) is { } objectLinks)
            {
                if (!objectLinks.Any())
                {
                    continue;
                }

                // These are deferred queries, so linkedItems and linkedItemIds are evaluated again
                // on each use.
                var linkedItems = objectLinks
                    .Select(a => a.Get("object") as GraphObject).Where(a => a != null);

                var linkedItemIds = linkedItems.Select(a => a.GetId());
                if (!linkedItemIds.Any())
                {
                    continue;
                }

                // Duplicate ids are collapsed inside GetMissingObjectsAsync.
                var missingIds = await GetMissingObjectsAsync(linkedItemIds, target);
                if (!missingIds.Any())
                {
                    continue;
                }

                // Ids are matched with IdExtension.IsIdEqual, not plain string equality.
                var missingLinkedItems = linkedItems.Where(l =>
                    missingIds.Any(m => IdExtension.IsIdEqual(m, l.GetId())));

                // The counts cover only wrappers that have an "object". With three such links all
                // missing, the property is removed. With one of three missing, control falls
                // through and two links are kept.
                if (missingLinkedItems.Count() == linkedItems.Count())
                {
                    await context.ReportWarningAsync(
                        new RestoreReportItem(target.LastState), string.Format(
                            Messages.Restore_IgnoredCompundLink, compLinkName,
                            string.Join(", ",
                                missingLinkedItems.Select(m => m.GetObjectName()).Distinct())));

                    entityUpdate.RemoveValue(compLinkName);
                    continue;
                }

                // For a partial removal, a different message is used and the property name is
                // passed along with the warning.
                await context.ReportWarningAsync(
                        new RestoreReportItem(target.LastState), string.Format(
                            Messages.Restore_IgnoredCompundLinkValues, compLinkName,
                            string.Join(", ",
                                missingLinkedItems.Select(m => m.GetObjectName()).Distinct())),
                                new[] { compLinkName });

                // The changed value is replaced with the wrapping link objects whose linked object
                // is not missing.
                entityUpdate.ChangedProps.Set(compLinkName, objectLinks
                    .Where(a => !(a.Get("object") is GraphObject o &&
                                  missingIds.Any(m => IdExtension.IsIdEqual(m, o.GetId()))))
                    .ToArray());
            }
        }
    }

    private async Task<IEnumerable<string>> GetMissingObjectsAsync(IEnumerable<string> compoundIds, RestoreTarget target)
    {
        // Deduplication means a target that is linked several times is looked up once.
        compoundIds = compoundIds.Distinct();

        // The forest is taken from the original path of the object's last state.
        var requestPath = queryFactory.CreatePath(target.LastState.GetOriginalPath());
        var forestId = requestPath.GetForestId();
        if (string.IsNullOrEmpty(forestId))
        {
            // Without a forest id no lookup can be made, so an empty result leaves every link in
            // place.
            return Enumerable.Empty<string>();
        }

        var action = GraphPath.Build("msAd", "cyverex.graph.getByIds");

        // Only the id is requested. With showDeleted set, a deleted object that still exists
        // counts as found.
        var args = new Dictionary<string, object>
        {
            {"ids", compoundIds}, {"forestId", forestId},
            {"properties", new[] {"id"}}, {"showDeleted", true}
        };

        try
        {
            var resolvedObjects =
                await requestService.ExecuteActionAsync(action, args, ExecutionFlow.Sync) as IEnumerable<GraphObject>;
            // A null result, including a result that is not an IEnumerable<GraphObject>, or an
            // empty result marks every requested id as missing.
            if (!resolvedObjects?.Any() ?? true)
            {
                return compoundIds;
            }

            var foundIds = resolvedObjects.Select(a => a.GetId()).ToArray();
            // ToArray fixes the result, so callers that enumerate it several times do not run the
            // filter again.
            return compoundIds.Where(c => !foundIds.Any(f => IdExtension.IsIdEqual(c, f))).ToArray();
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, and the empty result below keeps all
            // links.
            logger.Warn("Failed to lookup compound link ids. Forest: " + forestId, e);
        }

        return Enumerable.Empty<string>();
    }
}
