/*
 * Fills in the computed objectPath attribute on Active Directory entities returned by get, search
 * and create requests, along with unmanaged and managedSystemId. The pre-read hooks add id and
 * objectType to an explicit selection so that a path can be built afterwards. PostGetAsync and
 * PostCreateAsync set the path directly, while PostSearchAsync installs a page handler that does
 * the same for each page as it is read. PreparePath takes the partition key, navigation property,
 * forest and partition ids from a request path. When both the navigation property and the
 * partition id are found, the partition is resolved live from the entity's distinguishedName
 * through the shared IPartitionLookup; otherwise the path comes from the request path alone.
 * Creating, modifying or deleting a managed partition type clears that shared cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class AdPathPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Parses an entity's stored objectPath string back into a request path during search
        /// paging.
        /// </summary>
        private readonly IQueryFactory queryFactory;
        /// <summary>
        /// Entity types from the managedPartition type hierarchy, as returned by the schema; a
        /// create, modify or delete of any of them clears the partition cache.
        /// </summary>
        private readonly HashSet<IEdmEntityType> managedPartitionTypes;
        /// <summary>
        /// PreparePath matches this type on key segments to find the partition context within a
        /// request path.
        /// </summary>
        private readonly IEdmEntityType adPartitionType;
        /// <summary>
        /// Shared cache that maps a distinguishedName to its partition, cleared whenever a managed
        /// partition changes.
        /// </summary>
        private readonly IPartitionLookup partitionLookup;

        /// <summary>
        /// Both schema types are resolved once here rather than on every request.
        /// </summary>
        public AdPathPolicy(ILog logger, ISchema schema, IQueryFactory queryFactory, IPartitionLookup partitionLookup) : base(logger, PolicyType.Property, BuiltinPolicyId.AdObjectPath)
        {
            this.queryFactory = queryFactory;
            this.partitionLookup = partitionLookup;

            // Determine which types to invalidate the cache
            this.managedPartitionTypes = schema.GetTypeHierarchy(schema.GetEntityType("cyverex.graph.managedPartition"), true).OfType<IEdmEntityType>().ToHashSet();

            // Resolve AD partition type.
            this.adPartitionType = schema.GetEntityType("microsoft.ad.msAdPartition");
        }

        /// <summary>
        /// Only adjusts the attribute selection; PostGetAsync computes the path itself.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The path is set per page as results are read, not here. When objectPath is not
        /// requested, no handler is installed and pages pass through unchanged.
        /// </summary>
        public override Task PostSearchAsync(SearchRequest request)
        {
            if (IsPropertyRequested(request))
            {
                request.SetPageReadHandler((page, enumerator) =>
                {
                    return ProcessPageAsync(page, request);
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The cache reset runs before the path is set, so the lookup made below does not use
        /// entries cached before this partition was created.
        /// </summary>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (this.managedPartitionTypes.Contains(request.EntityType))
            {
                // Reset partition cache when a managed partition is created.
                this.partitionLookup.Reset();
            }

            // Unlike PostGetAsync, this does not check whether objectPath was selected: every AD
            // create that passes ShouldBeSet gets a path.
            if (request.Path.IsActiveDirectory())
            {
                GraphObject entity = request.CreatedEntity;
                if (ShouldBeSet(entity, request.Path))
                {
                    await SetPathAsync(entity, request.Path);
                }
            }
        }

        public override Task PostModifyAsync(ModifyRequest request)
        {
            if (this.managedPartitionTypes.Contains(request.EntityType))
            {
                // Reset partition cache when a managed partition is updated.
                this.partitionLookup.Reset();
            }

            return Task.CompletedTask;
        }

        public override Task PostDeleteAsync(DeleteRequest request)
        {
            if (this.managedPartitionTypes.Contains(request.EntityType))
            {
                // Reset partition cache when a managed partition is deleted.
                this.partitionLookup.Reset();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the path on the single returned item only when objectPath is requested and not
        /// already present.
        /// </summary>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (IsPropertyRequested(request) && ShouldBeSet(request.GetResponse().Item, request.Path))
            {
                await SetPathAsync(request.GetResponse().Item, request.Path);
            }
        }

        /// <summary>
        /// Requires a typed path, no existing objectPath value, and a path that resolves to a
        /// target type. A multi-entity path whose TargetType is None is skipped.
        /// </summary>
        private static bool ShouldBeSet(GraphObject entity, IRequestPath path)
        {
            return path.EntityType != null
                // If not already set.
                && !entity.IsValueSet("objectPath")
                // and is not a multi-target path, e.g. 'attribute/microsoft.ad.msAdEntity'
                && path.TargetType != TargetType.None;
        }

        /// <summary>
        /// A live path goes through the partition lookup. Otherwise the path comes from the request
        /// path alone, and for a multi-target path "/" and the entity id are appended to the path
        /// text.
        /// </summary>
        private Task SetPathAsync(GraphObject entity, IRequestPath path)
        {
            ADPath prepared = PreparePath(path);

            if (prepared.IsLivePath)
            {
                // Object dn is null on create/update but some endpoints create without object-path.
                return SetLivePathAsync(entity, prepared);
            }
            else
            {
                string objectPath = path.IsMultiTarget ? $"{path}/{entity.GetId()}" : path.ToString(true);
                entity.SetObjectPath(objectPath);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Scans the OData segments for the partition context, then takes the forest and partition
        /// ids from the path's own helpers. The result is live only when a navigation property
        /// after the partition key and a partition id were both found.
        /// </summary>
        private ADPath PreparePath(IRequestPath path)
        {
            var prepared = new ADPath();

            ODataPathSegment[] segments = path.GetSegments();

            // Find partition context position.
            int index = Array.FindIndex(segments, item => item is KeySegment && item.EdmType == this.adPartitionType);
            // A partition key at position 0 is not treated as a context, and -1 means none was
            // found; in both cases NavPropertyName and DefaultBasePath stay unset.
            if (index > 0)
            {
                // Find partition segment to fallback to.
                int partitionIndex = Array.FindIndex(segments, index, item => item is NavigationPropertySegment);
                // The search starts at the partition key's index, so a segment that is found is
                // always positive here; -1 means no navigation segment follows the key.
                if (partitionIndex > 0)
                {
                    prepared.NavPropertyName = segments[partitionIndex].Identifier;
                    // SetLivePathAsync uses this as the base when the entity's partition cannot be
                    // resolved.
                    prepared.DefaultBasePath = path.GetSubPath(partitionIndex + 1).ToString(true);
                }
            }

            // Resolve forest and partition ids from path.
            prepared.ForestName = path.GetForestId();
            // These come from the path independently of the segment scan, so a path can carry a
            // partition id without a navigation property and still not count as live.
            prepared.PartitionId = path.GetPartitionId();
            return prepared;
        }

        /// <summary>
        /// A null or empty page is skipped. The search path is prepared once and reused for
        /// entities without a stored objectPath. An entity that already has one is re-parsed
        /// through the query factory to decide whether it needs a live lookup.
        /// </summary>
        private async Task ProcessPageAsync(IEnumerable<GraphObject> page, SearchRequest request)
        {
            if (page?.Any() == true)
            {
                string searchPath = request.Path.ToString(true);

                // Determine live paths and set computed paths.
                var prepared = PreparePath(request.Path);
                foreach (GraphObject entity in page)
                {
                    string objectPath = entity.GetObjectPath();
                    // An entity with a stored path uses its own partition context instead of the
                    // search path's.
                    ADPath current = objectPath.IsEmpty() ? prepared : PreparePath(queryFactory.CreatePath(objectPath));
                    // An entity whose existing objectPath is not live keeps it unchanged; only
                    // entities without a path get the search path plus "/" and the id.
                    if (current.IsLivePath)
                    {
                        await SetLivePathAsync(entity, current);
                    }
                    else if (objectPath.IsEmpty())
                    {
                        // Live path was not selected.
                        // Compute and set the object path without live lookups.
                        entity.SetObjectPath(searchPath + "/" + entity.GetId());
                    }
                }
            }
        }

        /// <summary>
        /// An existing objectPath is kept; only unmanaged, managedSystemId and the nested entities
        /// are updated. When the DN resolves to a partition with a context id, the entity is marked
        /// by that partition's Managed flag and its path is built under that partition. Otherwise
        /// it is marked unmanaged, given the request path's partition id, and its path is built
        /// under DefaultBasePath.
        /// </summary>
        private async Task SetLivePathAsync(GraphObject entity, ADPath prepared)
        {
            string builtPath = entity.GetObjectPath();

            // A missing distinguishedName makes the lookup return null, which leads to the
            // unresolved branch below.
            string dn = entity.Get<string?>("distinguishedName");
            Partition partition = await PartitionFromDistinguishedNameAsync(dn, prepared.ForestName);
            if (partition?.ContextId != null)
            {
                entity.Set("unmanaged", !partition.Managed, false);
                entity.Set("managedSystemId", partition.ContextId, false);
                if (builtPath.IsEmpty())
                {
                    // The resolved partition's forest takes precedence over the request path's
                    // forest here.
                    builtPath = GraphPath.BuildAdEntity(partition.ForestName ?? prepared.ForestName,
                                                partition.ContextId,
                                                prepared.NavPropertyName,
                                                entity.GetId(),
                                                entity.GetObjectType());
                }
            }
            else
            {
                entity.Set("unmanaged", true, false);
                entity.Set("managedSystemId", prepared.PartitionId, false);
                if (builtPath.IsEmpty())
                {
                    builtPath = GraphPath.Build(
                                    prepared.DefaultBasePath,
                                    entity.GetId(),
                                    entity.GetObjectType()
                                    );
                }
            }

            // Nested entities are processed before the outer path is written. For them the request
            // path's forest takes precedence over the resolved partition's forest, the reverse of
            // the order used above.
            await UpdateNestedEntitiesAsync(entity, prepared.ForestName ?? partition?.ForestName, prepared.PartitionId, prepared.NavPropertyName);

            entity.SetObjectPath(builtPath);
        }

        /// <summary>
        /// Visits every property value that is a GraphObject or a sequence of GraphObjects; Cast
        /// returns null for other values, and those are filtered out. Each nested entity without an
        /// objectPath gets unmanaged, managedSystemId and a path built from its own
        /// distinguishedName. Entities with no distinguishedName, on themselves or on their
        /// "object" child, are left untouched.
        /// </summary>
        private async Task UpdateNestedEntitiesAsync(GraphObject entity, string? forestName, string originalPartitionId, string navPropertyName)
        {
            foreach (GraphObject item in entity.Properties
                .Select(x => Cast(
                            x.Value))
                    .Where(x => x != null)
                    .SelectMany(x => x))
            {
                GraphObject nested = item;
                if (nested.IsValueSet("objectPath"))
                {
                    continue;
                }

                // We need Distinguished name to discover the nested relative object path.
                string dn = nested.Get<string?>("distinguishedName");
                if (string.IsNullOrEmpty(dn))
                {
                    GraphObject obj = nested.Get<GraphObject>("object");
                    if (obj != null)
                    {
                        // From here on the wrapped "object" entity, not the wrapper, receives the
                        // computed values.
                        nested = obj; // Continue using this object.
                        dn = nested?.Get<string?>("distinguishedName");
                    }
                }

                // Process the nested entity to compute its relative object path.
                // Works best when distinguishedName attribute is selected.
                if (!string.IsNullOrEmpty(dn))
                {
                    Partition partition = await PartitionFromDistinguishedNameAsync(dn, forestName);
                    if (partition?.ContextId != null)
                    {
                        nested.Set("unmanaged", !partition.Managed, false);
                        nested.Set("managedSystemId", partition.ContextId, false);
                        // Only the resolved partition's forest is used, not the forestName
                        // argument.
                        nested.SetObjectPath(GraphPath.BuildAdEntity(
                                                        partition.ForestName, // Nested entities do not select forest.
                                                        partition.ContextId,
                                                        navPropertyName,
                                                        nested.GetId()));
                    }
                    else
                    {
                        nested.Set("unmanaged", true, false);
                        nested.Set("managedSystemId", originalPartitionId, false);
                        // Falls back to the outer request's partition id, so the nested entity is
                        // placed in the same partition as the request path.
                        nested.SetObjectPath(GraphPath.BuildAdEntity(
                                forestName ?? partition?.ForestName, // Partition context might fail to resolve, use original forest.
                                originalPartitionId,
                                navPropertyName,
                                nested.GetId()));
                    }
                }
            }
        }

        /// <summary>
        /// Outer and nested lookups both go through here, so they share the same cache instance.
        /// </summary>
        private Task<Partition> PartitionFromDistinguishedNameAsync(string dn, string? forestName)
        {
            return this.partitionLookup.GetByObjectDnAsync(dn, forestName);
        }

        /// <summary>
        /// True only for AD paths where objectPath is selected explicitly or included by default.
        /// </summary>
        private bool IsPropertyRequested(ReadRequest request)
        {
            return request.Path.IsActiveDirectory()
                && request.Attributes.IsSelectedOrDefault("objectPath");
        }

        /// <summary>
        /// When nothing is explicitly selected, the attributes are left unchanged. With an explicit
        /// selection, id and objectType are added, because the path builders need the entity id
        /// and, for top-level entities, the object type.
        /// </summary>
        private void PrepareRequest(ReadRequest request)
        {
            if (IsPropertyRequested(request) && request.Attributes.Selected.Any())
            {
                // Required properties for computing the path.
                request.Attributes.AddSelected("id");
                request.Attributes.AddSelected("objectType");
            }
        }

        /// <summary>
        /// Returns a sequence for a GraphObject or a sequence of GraphObjects, and null for
        /// anything else, including null, so callers must filter out null results.
        /// </summary>
        internal static IEnumerable<GraphObject> Cast(object value)
        {
            if (value is IEnumerable<GraphObject>)
            {
                return (IEnumerable<GraphObject>)value;
            }

            var entity = value as GraphObject;
            return entity == null ? null : new[] { entity };
        }

        /// <summary>
        /// Partition context that PreparePath extracts from a request path; every member is unset
        /// until PreparePath assigns it.
        /// </summary>
        internal class ADPath
        {
            internal string NavPropertyName { get; set; }

            internal string DefaultBasePath { get; set; }

            internal string ForestName { get; set; }

            internal string PartitionId { get; set; }

            /// <summary>
            /// Live only when both the navigation property and the partition id were found;
            /// otherwise callers fall back to paths derived from the request.
            /// </summary>
            internal bool IsLivePath => !NavPropertyName.IsEmpty() && !PartitionId.IsEmpty();
        }
    }
}
