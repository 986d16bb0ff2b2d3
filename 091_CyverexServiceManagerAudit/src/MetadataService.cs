/*
 * Collects replication metadata for a set of object GUIDs in a directory domain. The public method
 * first queries the domain's live directory objects, then queries its deleted objects for any ids
 * still unmatched, and merges both lists. Each query result is turned into an ObjectMetadata
 * through the replication metadata reader. Link data is read only when the caller requests it.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Models;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit
{
    internal sealed class MetadataService : IMetadataService
    {
        const int lookupChunkSize = 20;
        readonly ILog logger;
        readonly IReplMetadata replMetadata;
        readonly IRequestService requestService;

        public MetadataService(
            ILog logger,
            IRequestService requestService,
            IReplMetadata replMetadata)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.replMetadata = replMetadata;
        }

        public async Task<IEnumerable<ObjectMetadata>> GetMetadataAsync(
            GraphObject domain,
            IEnumerable<string> ids,
            bool collectLinks)
        {
            string[] path = new[] { domain.GetObjectPath(), "directoryObjects" };
            var result = await GetMetadataAsync(path, ids, collectLinks);

            // ids is enumerated several times, so it should be a re-enumerable collection. For
            // example, five ids with three live matches leave two ids, which are then looked up
            // among deleted objects.
            if (result.Count != ids.Count())
            {
                path = new[] { domain.GetObjectPath(), "deletedObjects" };
                // An id counts as found only if some result's ObjectId matches it. That ObjectId
                // comes from the source info, so it is null for results whose source lookup
                // failed.
                string[] deletedObjectGuidIds = ids
                    .Where(item => false == result.Any(meta => meta.ObjectId.IsIdEqual(item)))
                    .ToArray();

                result.AddRange(
                    await GetMetadataAsync(path, deletedObjectGuidIds, collectLinks));
            }

            return result;
        }

        async Task<List<ObjectMetadata>> GetMetadataAsync(
            string[] path,
            IEnumerable<string> ids,
                bool collectLinks)
        {
            var result = new List<ObjectMetadata>();
            // One equality term is built per id; for example, ids {a, b} give two terms. How the
            // terms are combined is left to the request service.
            string[] filter = ids
                .Select(item => $"objectGuid eq {item}")
                .ToArray();

            string[] selectProperties = new string[]
            {
                "instanceType", "msDS-NC-RO-Replica-Locations-BL", "msDS-NCReplCursors", "nCName"
            };

            var objects = await requestService
                .QueryAsync(path, null, filter, selectProperties);

            foreach (var obj in objects)
            {
                string instanceType = obj.Instancetype;
                SourceInfo sourceInfo = null;

                // A failed source lookup is logged and not rethrown, so the object still yields a
                // metadata entry whose domain, host, invocation and object ids are null.
                try
                {
                    sourceInfo = await replMetadata.GetSourceAsync(obj);
                }
                catch (Exception ex)
                {
                    logger.Error($"GetSourceAsync failed for '{obj.Distinguishedname}' : {ex.Message}");
                }

                var metadata = new ObjectMetadata
                {
                    Attributes = null,
                    DomainId = sourceInfo?.SourceId,
                    Hostname = sourceInfo?.SourceName,
                    InstanceType = instanceType,
                    InvocationId = sourceInfo?.InvocationId,
                    ObjectId = sourceInfo?.ObjectId
                };

                // Link and backlink lists keep only entries with a non-empty name. Without
                // collectLinks, the three link properties are not assigned.
                if (collectLinks)
                {
                    metadata.Links = replMetadata
                        .GetLinkMetadataValueForKeyIndex(obj, (int)MetadataIndex.Links)
                        .Where(item => false == string.IsNullOrEmpty(item.Name))
                        .ToList();

                    metadata.BacklinkRepl = replMetadata
                        .GetLinkMetadataValueForKeyIndex(obj, (int)MetadataIndex.BackLinks)
                        .Where(item => false == string.IsNullOrEmpty(item.Name))
                        .ToList();

                    metadata.BacklinkLocal = replMetadata
                        .ResolveBackLinks(obj, collectLinks);
                }

                result.Add(metadata);
            }

            return result;
        }
    }
}
