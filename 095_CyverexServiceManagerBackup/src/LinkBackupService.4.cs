/*
 * Backs up the links stored under one link property for a batch of parent objects. It opens one
 * batch reader over the parents' original ids and reads each parent's links by its position in the
 * batch. It adapts those links and hands them, one parent at a time, to the per-parent
 * SaveLinksAsync overload. A not-found error means no links unless the parent itself is gone;
 * other read errors skip that parent.
 */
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
        /// Holds one link's last state id, original id and deleted flag, plus the property values
        /// appended by SetProps.
        /// </summary>
        private sealed class LinkEntity
        {
            public string LastStateId { get; set; }

            public string OriginalId { get; set; }

            public bool Deleted { get; set; }

            public IList<PropertyValue> Properties { get; } = new List<PropertyValue>();

            /// <summary>
            /// Appends without clearing, so calling it twice on the same entity duplicates the
            /// property values.
            /// </summary>
            public void SetProps(GraphObject obj)
            {
                foreach (var prop in obj.Properties)
                {
                    Properties.Add(prop);
                }
            }
        }

        private async Task SaveLinksAsync(
            IJobActionContext context,
            GraphObject[] batch,
            EntitySetState setState,
            string linkProperty,
            IBackupCounters counters)
        {
            logger.Debug($"Batching {batch.Count()} {linkProperty} links");

            var originalIds = batch.Select(
                    item => item.GetOriginalId()
                ).ToArray();

            // The expand selects ID, Name, LastStateId and Deleted for each link, ordered by Name
            // and then LastStateId.
            using var reader = readerFactory.CreateBatchReader(
                originalIds,
                expand:Invariant($"{linkProperty}($select=ID,Name,LastStateId,Deleted;$orderby=Name,LastStateId)"));

            // The reader is set up before any ReadAllAsync call, and index i matches the order of
            // originalIds.
            await reader.InitAsync();

            for (var i = 0; i < batch.Length; i++)
            {
                context?.ThrowIfCancellationRequested();

                IEnumerable<GraphObject> links = null;

                try
                {
                    links = await reader.ReadAllAsync(i);

                    // A null result becomes an empty sequence before it reaches the adapter.
                    links ??= Enumerable.Empty<GraphObject>();
                    links = entityAdapter.AdaptEntities(links);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to retrieve '{linkProperty}' links. Object: {batch[i]}", ex);

                    // Any error other than NotFound skips this parent, so none of its links are
                    // saved.
                    if (ex.GetStatusCode() is not HttpStatusCode.NotFound)
                    {
                        continue;
                    }

                    var parentOriginalId = batch[i].GetOriginalId();
                    // A 404 whose message contains the parent's original id means the parent
                    // itself was not found.
                    var parentOriginalIdNotFound = !parentOriginalId.IsEmpty() && ex.Message?.Contains(parentOriginalId) is true;

                    var parentOriginalPath = batch[i].GetOriginalPath();
                    // The extra ExistsAsync request is only made when the id test did not already
                    // match.
                    var parentOriginalPathMissing = !parentOriginalIdNotFound && !parentOriginalPath.IsEmpty() && !await requestService.ExistsAsync(parentOriginalPath);

                    if (parentOriginalIdNotFound || parentOriginalPathMissing)
                    {
                        logger.Warn($"Skipping '{linkProperty}' links. Live parent is missing: {batch[i]}");
                        continue;
                    }

                    logger.Debug($"Links '{linkProperty}' not found. Object: {batch[i]}");
                    // Otherwise the 404 is taken to mean the parent has no links, so an empty set
                    // is saved instead of skipping it.
                    links = Enumerable.Empty<GraphObject>();
                }

                await SaveLinksAsync(context, batch[i], setState, links, linkProperty, counters);
            }

            logger.Info($"Batched {batch.Count()} {linkProperty} links.");
        }
    }
}
