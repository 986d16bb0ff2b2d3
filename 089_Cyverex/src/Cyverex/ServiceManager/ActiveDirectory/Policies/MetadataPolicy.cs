/*
 * Enriches reads of Active Directory directory objects with parsed replication metadata. Before a
 * read, PrepareReadRequest adds the raw msDS_ReplAttributeMetaData and msDS_ReplValueMetaData
 * attributes to the selection. After a single get, PostGetAsync copies those values from the
 * entity or fetches them. After a search, a page handler runs ProcessPageAsync, which fetches them
 * for a whole page in batched filter queries. Both paths end in ConvertProps, which parses the raw
 * strings through IReplMetadata and stores typed arrays under attributeMetadata and
 * linkAttributeMetadata. IsMetaDataRequest gates every hook, so other paths, types and requests
 * pass through untouched.
 */
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Policy.Contracts;
using RequestExtension = Cyverex.ServiceManager.ActiveDirectory.Extensions.RequestExtension;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    sealed class MetadataPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Number of object ids per objectGuid filter in ProcessPageAsync. With MoreLinq Batch, 70
        /// ids become chunks of 30, 30 and 10, so three searches are issued.
        /// </summary>
        private const int chunkSize = 30;
        private readonly Provider.Contracts.IRequestService requestService;
        private readonly Contracts.IReplMetadata replMetadata;
        /// <summary>
        /// The lastState navigation of cyverex.graph.entity; PostGetAsync skips gets whose path
        /// ends in it.
        /// </summary>
        private readonly IEdmNavigationProperty lastStateProp;
        /// <summary>
        /// The requested entity type must be this type or inherit from it for IsMetaDataRequest to
        /// return true.
        /// </summary>
        private readonly IEdmEntityType dirObjectType;

        public MetadataPolicy(log4net.ILog logger, Contracts.IReplMetadata replMetadata, ISchema schema, IRequestService requestService) : 
            base (logger, PolicyType.Enricher, BuiltinPolicyId.AdMetadata)
        {
            this.requestService = requestService;
            this.replMetadata = replMetadata;
            this.dirObjectType = schema.GetEntityType("microsoft.ad.directoryObject");
            this.lastStateProp = schema.GetNavigationProperty(schema.GetStructuredType("cyverex.graph.entity"), "lastState");
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            return PrepareReadRequest(request);
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            return PrepareReadRequest(request);
        }

        public override Task PostSearchAsync(SearchRequest request)
        {
            if (IsMetaDataRequest(request))
            {
                // The handler runs for each page as results are read, so a page gets its metadata
                // in one batched pass rather than one query per object.
                request.SetPageReadHandler(async (page, enumerator) =>
                {
                    await ProcessPageAsync(page, request);
                });
            }

            return Task.CompletedTask;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (!IsMetaDataRequest(request))
            {
                return;
            }

            var entity = request.GetResponse().Item;
            // Gets issued under a search count as bulk; the search's page handler covers their
            // results, so they are skipped here.
            bool isBulk = request.ParentRequest is SearchRequest;
            // Also skips null responses, entities that carry persistentId, and paths ending in the
            // lastState navigation.
            if (!isBulk && entity != null && !entity.IsValueSet("persistentId") 
                && request.Path.LastNavigationProperty() != lastStateProp)
            {
                // Value metadata is fetched only when linkAttributeMetadata is asked for directly,
                // or when general metadata is requested and the entity has delta links.
                bool requireDelta = false;
                if (request.Attributes.IsAllOrSelectedAnyOf("linkAttributeMetadata"))
                { 
                    requireDelta = true;
                }
                else if (RequestExtension.IsMetaRequested(request))
                { 
                    requireDelta = entity.HasDeltaLinks();
                }

                var metaProps = requireDelta
                    ? new[] { "msDS_ReplAttributeMetaData", "msDS_ReplValueMetaData" }
                    : new[] { "msDS_ReplAttributeMetaData" };

                GraphObject foundMeta = null;
                // If the raw attributes were selected (as PrepareReadRequest arranges), they came
                // back with the entity and are copied. Otherwise they are fetched from the data
                // layer by path, and a null result makes ConvertProps return without changes.
                if (request.Attributes.IsSelectedAnyOf(metaProps))
                {
                    foundMeta = new GraphObject();
                    foreach (string mp in metaProps)
                    {
                        foundMeta.Set(mp, entity.Get(mp));
                    }
                }
                else
                {
                    foundMeta = await requestService.TryGetAsync<GraphObject>(request.Path.ToString(true), metaProps, null, ExecutionFlow.DataLayer, true);
                }

                ConvertProps(entity, foundMeta);
            }
        }

        private async Task ProcessPageAsync(IEnumerable<GraphObject> page, SearchRequest request)
        {
            if (page == null)
            {
                return;
            }

            // Only process directory objects without delta meta already specified
            page = page
                .Where(a => !a.IsValueSet("linkAttributeMetadata")
                    && !a.IsValueSet("attributeMetadata")).ToArray();
            // The filter was materialised with ToArray, so Any and the later passes reuse one
            // snapshot. A page that is empty after filtering ends here with no queries.
            if (!page.Any())
            {
                return;
            }

            // Same rule as PostGetAsync, applied across the page: one object with delta links
            // makes value metadata fetched for every object in the page.
            bool requireDelta = false;
            if (request.Attributes.IsAllOrSelectedAnyOf("linkAttributeMetadata"))
            {
                requireDelta = true;
            }
            else if (RequestExtension.IsMetaRequested(request))
            { 
                requireDelta = page.Any(a => a.HasDeltaLinks());
            }

            // id is included so each returned metadata object can be matched back to its page
            // entry.
            var metaProps = requireDelta
                ? new[] { "msDS_ReplAttributeMetaData", "msDS_ReplValueMetaData", "id" }
                : new[] { "msDS_ReplAttributeMetaData", "id" };
            // Distinct keeps one filter term per object even when the page repeats an id.
            string[] ids = page.Select(a => a.GetId()).Distinct().ToArray();
            
            // Passed with every chunk search so that deleted and recycled objects are included
            // too.
            var headers = new Dictionary<string, StringValues>
            {
                { "showDeletedObjects", bool.TrueString },
                { "showRecycledObjects", bool.TrueString },
                { "searchBase", string.Empty }
            };
            // Each chunk becomes one SearchAllAsync call whose filter ORs objectGuid terms, e.g.
            // "objectGuid eq a or objectGuid eq b". The per-chunk result lists are flattened into
            // one list.
            var meta = (await ids
                .Batch(chunkSize)
                .PartitionAsync(5, async (chunk) =>
                {
                    string filter = string.Join(" or ", chunk.Select(item => "objectGuid eq " + item));
                    return await requestService.SearchAllAsync<GraphObject>(request.Path.ToString(true), 
                        metaProps, new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.DataLayer, headers);
                })).SelectMany(a => a).ToList();

            // Page entries are matched to results by GetId; an entry with no match is left without
            // metadata.
            foreach (var item in page)
            {
                var foundMeta = meta.FirstOrDefault(a => item.GetId() == a.GetId());
                if (foundMeta != null)
                {
                    ConvertProps(item, foundMeta);
                }
            }
        }

        private Task PrepareReadRequest(ReadRequest request)
        {
            var queryOptions = request.QueryOptions;
            // Adds raw attributes only for non-delta metadata requests where IsAnySelected holds,
            // so the data layer returns them along with the entity.
            if (!queryOptions.IsDelta && IsMetaDataRequest(request) && request.Attributes.IsAnySelected)
            {
                // A general metadata request pulls in both raw attributes; otherwise each is added
                // only when its own metadata property is requested.
                bool requireDelta = RequestExtension.IsMetaRequested(request);
                if (requireDelta || request.Attributes.IsAllOrSelectedAnyOf("attributeMetadata"))
                {
                    request.Attributes.AddSelected("msDS_ReplAttributeMetaData");
                }

                if (requireDelta || request.Attributes.IsAllOrSelectedAnyOf("linkAttributeMetadata"))
                {
                    request.Attributes.AddSelected("msDS_ReplValueMetaData");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Parses the raw strings in metaItem and writes typed arrays onto entity. A null metaItem,
        /// a null raw value, or no parsable entry leaves the matching property unset.
        /// </summary>
        private void ConvertProps(GraphObject entity, GraphObject metaItem)
        {
            if (metaItem == null)
            {
                return;
            }

            bool includeAll = true;
            var replMeta = metaItem.Get<IEnumerable<string>>("msDS_ReplValueMetaData");
            if (replMeta != null)
            {
                var linkMeta = new List<linkAttributeMetadata>();
                foreach (var value in replMeta)
                {
                    // Values the parser returns as null are dropped.
                    var attrMeta = replMetadata.ParseValueMetadata(value);
                    if (attrMeta != null)
                    {
                        if (includeAll)
                        {
                            linkMeta.Add(attrMeta);
                        }
                        else
                        {
                            string deltaPropName = PropName.MakeDeltaLink(attrMeta.name);
                            if (entity.IsValueSet(deltaPropName))
                            {
                                linkMeta.Add(attrMeta);
                            }
                        }
                    }
                }

                if (linkMeta.Any())
                {
                    entity.Set("linkAttributeMetadata", linkMeta.ToArray());
                }
            }

            replMeta = metaItem.Get<IEnumerable<string>>("msDS_ReplAttributeMetaData");
            if (replMeta != null)
            {
                var attributeMeta = new List<attributeMetadata>();
                foreach (var value in replMeta)
                {
                    var attrMeta = replMetadata.ParseAttrMetadata(value);
                    if (attrMeta != null)
                    {
                        // && binds before ||, so with includeAll set any entry that has a name is
                        // kept; an unnamed entry is kept only if entity.IsValueSet passes for it.
                        if (attrMeta.name != null && includeAll || entity.IsValueSet(attrMeta.name))
                        {
                            attributeMeta.Add(attrMeta);
                        }
                    }
                }

                if (attributeMeta.Any())
                {
                    entity.Set("attributeMetadata", attributeMeta.ToArray());
                }
            }
        }

        /// <summary>
        /// True only for AD paths whose entity type is directoryObject or derives from it, and
        /// where metadata is requested, either metadata property is selected, or all attributes are
        /// selected.
        /// </summary>
        private bool IsMetaDataRequest(ReadRequest request)
        {
            return request.Path.IsActiveDirectory()
                && request.Path.EntityType.IsOrInheritsFrom(dirObjectType)
                && (RequestExtension.IsMetaRequested(request) 
                    || request.Attributes.IsAllOrSelectedAnyOf("attributeMetadata", "linkAttributeMetadata"));
        }
    }
}
