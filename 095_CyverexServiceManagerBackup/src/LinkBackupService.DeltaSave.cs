using static System.FormattableString;
using System.Net;
using JetBrains.Annotations;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;

namespace Cyverex.ServiceManager.Backup
{
    public partial class LinkBackupService : ILinkBackupService
    {
        /// <summary>
        /// Stores new links for changed objects, saving linked objects that were never stored
        /// first, and writes links in chunks of more than 5000 entries.
        /// </summary>
        private async Task SaveLinksAsync(
            IJobActionContext context,
            LinkPropInfo linkPropInfo,
            EntitySetState setState,
            IBackupCounters counters)
        {
            logger.Info($"Backing up delta links {linkPropInfo.Property} " +
                $"Entity set items count: {setState.TotalCount}");

            var linksList = new List<LinkIds>();

            foreach (var hotState in setState.EntityStates)
            {
                var newLinks = hotState.GetNewLinks(linkPropInfo.Property);

                if (newLinks is null)
                {
                    continue;
                }

                // Objects with no last state are skipped, since their links would have no stored
                // parent to attach to.
                var parentEntity = GetLazyLastState(setState, hotState);

                if (parentEntity is null)
                {
                    continue;
                }

                foreach (var typeGroup in newLinks.GroupBy(item => item.ObjectType))
                {
                    var linkKind = await GetLinkedEntitySetAsync(setState, typeGroup.Key, true);
                    var linkIds = typeGroup.Select(item => item.OriginalId).Distinct().ToArray();

                    var lastStateItems = await ReadLastStateIdsAsync(
                        linkKind, linkIds, typeGroup.Key);

                    // Linked objects without a stored copy must be saved before links to them can
                    // be allocated.
                    var missingIds = lastStateItems
                        .Where(a => a.LastStateId is null)
                        .Select(a => a.OriginalId)
                        .ToArray();

                    if (missingIds.Any())
                    {
                        var missingObjects = await SaveMissingObjectsAsync(context,
                            parentEntity, linkPropInfo, setState,
                            typeGroup.Where(a => missingIds.Contains(a.OriginalId)),
                            counters);

                        foreach (var item in missingObjects)
                        {
                            var originalId = item.GetOriginalId();
                            // Only an entry still lacking a LastStateId is filled, so a duplicate
                            // original ID is filled once per saved object.
                            var linkEntity = lastStateItems.FirstOrDefault(a => a.LastStateId is null && a.OriginalId.IsIdEqual(originalId));
                            linkEntity?.SetProps(item);
                        }
                    }

                    var lastStateIds = lastStateItems.Select(item => item.LastStateId).ToArray();
                    // An empty group yields no IDs, so nothing is written for this type.
                    if (!lastStateIds.Any())
                    {
                        logger.Info($"Missing linked entities. Entity: {hotState.OriginalId} Type: {typeGroup.Key}");
                        continue;
                    }

                    // Deleted linked objects get no links; if every one is deleted the group is
                    // skipped after logging.
                    var nonDeletedLastStateIds = lastStateItems.Where(item => !item.Deleted)
                        .Select(item => item.LastStateId).ToArray();

                    if (nonDeletedLastStateIds.Count() != lastStateIds.Count())
                    {
                        logger.Info($"Skipping deleted linked entities. " +
                            $"Entity: {hotState.OriginalId} Type: {typeGroup.Key} " +
                            $"Total: {lastStateIds.Count()} NonDeleted: {nonDeletedLastStateIds.Count()}");
                    }

                    if (!nonDeletedLastStateIds.Any())
                    {
                        continue;
                    }

                    linksList.AddRange(AllocateLinkIds(
                        hotState.LastStateId,
                        nonDeletedLastStateIds,
                        setState, linkKind,
                        linkPropInfo.Property));

                    // Back-links are written only for forward properties that have a reversed
                    // property and list this linked type.
                    if (!linkPropInfo.IsBackLink &&
                        linkPropInfo.ReversedProperty is not null &&
                        linkPropInfo.LinkedTypes.Any(item => item.IsNameEqual(typeGroup.Key)))
                    {
                        linksList.AddRange(AllocateBackLinkIds(
                            nonDeletedLastStateIds,
                            hotState.LastStateId,
                            linkKind, setState,
                            linkPropInfo.ReversedProperty));
                    }

                    var threshold = 5000;
                    // The list is flushed once it passes the threshold, so memory stays bounded; a
                    // single group can still push it well past 5000 before the check.
                    if (linksList.Count > threshold)
                    {
                        await CreateLinksNoResultsAsync(linksList, false);
                        linksList.Clear();
                    }
                }
            }

            // Whatever remains below the threshold after the last object is written here.
            if (linksList.Any())
            {
                await CreateLinksNoResultsAsync(linksList, false);
            }
        }
    }
}
