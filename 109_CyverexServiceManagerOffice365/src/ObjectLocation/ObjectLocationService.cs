/*
 * Resolves where Microsoft Graph objects sit inside a tenant and returns objectLocation entries
 * for the tenant itself, for the administrative units that list an object as a member, or for the
 * team that owns a channel. Tenant locations are kept per tenant id in a concurrent dictionary for
 * the lifetime of the service. Each tenant's administrative units, with their member maps, are
 * held in the cache service under a key built from the tenant id and expire after one hour.
 * History records for administrative units go through UpdateAsync, which patches that cached unit
 * list, and GetLocationUpdatesAsync then recomputes locations for the members that were added or
 * removed.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Office365.ObjectLocation
{
    /// <inheritdoc/>
    internal sealed class ObjectLocationService : IObjectLocationService
    {
        // Allowed office 365 entities
        private readonly HashSet<IEdmEntityType> unitTypes = new();

        #region Fields

        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        private readonly IReaderFactory readerFactory;
        private readonly IQueryFactory queryFactory;
        /// <summary>
        /// Keyed by the tenant id exactly as callers pass it, with no eviction; an entry is added
        /// only once a tenant name has been found.
        /// </summary>
        private readonly ConcurrentDictionary<string, objectLocation> tenantLocations = new();
        private readonly IEdmEntityType tenantType;
        private readonly IEdmEntityType teamType;
        private readonly IEdmEntityType channelType;
        /// <summary>
        /// Holds the single dependency built in the constructor; GetLocationDependency scans it to
        /// decide whether a history record affects member locations.
        /// </summary>
        private readonly LocationDependency[] depends;
        /// <summary>
        /// Absolute expiry passed to the cache service for each tenant's unit list; UpdateAsync
        /// keeps the list current between reloads.
        /// </summary>
        private readonly TimeSpan unitsCacheTimeout = TimeSpan.FromHours(1);

        #endregion

        #region Ctor

        public ObjectLocationService(
            ILog logger,
            ISchema schema,
            ICacheService cacheService,
            IQueryFactory queryFactory,
            IReaderFactory readerFactory,
            IRequestService requestService)
        {
            this.logger = logger;
            this.schema = schema;
            this.cacheService = cacheService;
            this.readerFactory = readerFactory;
            this.requestService = requestService;
            this.queryFactory = queryFactory;

            tenantType = schema.GetEntityType("microsoft.graph.msGraphTenant");
            teamType = schema.GetEntityType("microsoft.graph.team");
            channelType = schema.GetEntityType("microsoft.graph.channel");

            // AddUnitType skips names the schema cannot resolve, so unitTypes holds only the types
            // that exist in the loaded schema.
            AddUnitType("microsoft.graph.user");
            AddUnitType("microsoft.graph.group");
            AddUnitType("microsoft.graph.team");
            AddUnitType("microsoft.graph.device");
            AddUnitType("microsoft.graph.servicePrincipal");
            AddUnitType("microsoft.exo.mailbox");

            // Declares that a change to an administrativeUnit's members property can move objects
            // of the unit types; DependantTypes is taken from unitTypes here, so the AddUnitType
            // calls must run first.
            depends = new[]
            {
                new LocationDependency()
                {
                    LocationObjectType = "microsoft.graph.administrativeUnit",
                    LocationProperty = "members",
                    DependantTypes = unitTypes.Select(c=>c.FullTypeName()).ToArray()
                }
            };
        }

        #endregion

        #region IObjectLocationService Members

        /// <inheritdoc/>
        public async Task<objectLocation[]> GetTenantLocationAsync(GraphObject entity)
        {
            string tenantId = entity.GetManagedSystemId()!;
            objectLocation? tenantLocation = await GetTenantLocationAsync(tenantId, null);
            // An unresolvable tenant yields an empty array rather than null.
            if (tenantLocation is null) return Array.Empty<objectLocation>();
            return new objectLocation[] { tenantLocation };
        }

        /// <inheritdoc/>
        public Task<objectLocation[]> GetLocationsAsync(GraphObject entity)
        {
            // The original path is preferred over the current object path; when both are empty, no
            // path is parsed and no request is made.
            string? originalPath = entity.GetOriginalPath() ?? entity.GetObjectPath();
            if (string.IsNullOrEmpty(originalPath)) return Task.FromResult(Array.Empty<objectLocation>());
            IRequestPath path = queryFactory.CreatePath(originalPath);
            return GetLocationsAsync(path, entity);
        }

        /// <inheritdoc/>
        public IEnumerable<LocationDependency> GetLocationDependencies()
        {
            return depends;
        }

        /// <summary>
        /// Builds copies of the added and removed members of an administrative unit, each carrying
        /// freshly computed locations. A record for an administrativeUnit whose modified props
        /// include "members" matches the dependency; any other record returns an empty sequence.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> GetLocationUpdatesAsync(historyRecord record, GraphObject entity)
        {
            LocationDependency? dependency = GetLocationDependency(entity, record);
            if (dependency is null)
                return Enumerable.Empty<GraphObject>();

            // The cached unit list must be refreshed before locations are computed, otherwise
            // members would be resolved against the old membership.
            await UpdateAsync(record);

            IEnumerable<GraphObject> modified = record.GetAsGraphCollection(HistoryRecordProps.MakeAdded(dependency.LocationProperty)) ?? Enumerable.Empty<GraphObject>();
            modified = modified.Concat(record.GetAsGraphCollection(HistoryRecordProps.MakeRemoved(dependency.LocationProperty)) ?? Enumerable.Empty<GraphObject>());
            ILookup<string, GraphObject> linkedGroups = modified.Where
                (
                    c => dependency.DependantTypes.Contains(c.GetObjectType())
                ).ToLookup(
                    c => c.GetObjectType(),
                    c => c
                );

            List<GraphObject> result = new();
            foreach (GraphObject? linkedEntity in modified)
            {
                objectLocation[]? locs = await GetLocationsAsync(linkedEntity);
                // Members whose locations come back empty are left out of the result.
                if (locs is null || !locs.Any()) continue;
                string? type = linkedEntity.GetObjectType();
                GraphObject clone = linkedEntity.Clone();
                // The locations are set on the clone, not on linkedEntity taken from the record.
                clone.Set("objectLocations", locs);
                result.Add(clone);
            }
            return result;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// A dependency matches when the object type, falling back to the record's nested type,
        /// equals LocationObjectType and some modified prop name equals LocationProperty by
        /// PropName.IsNameEqual. When the record has no modified props, the nullable comparison
        /// with true fails, so null is returned.
        /// </summary>
        private LocationDependency? GetLocationDependency(GraphObject entity, historyRecord record)
        {
            string[]? modrops = record.GetModifiedProps();
            var objectType = entity.GetObjectType() ?? record.GetNestedType();
            var dependency = depends.FirstOrDefault
            (
                ld => ld.LocationObjectType == objectType && (modrops?.Any(mp => PropName.IsNameEqual(mp, ld.LocationProperty))) == true
            );
            return dependency;
        }

        /// <summary>
        /// Get locations of member assigned to provided entity
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<objectLocation[]> GetLocationsAsync(IRequestPath path, GraphObject entity)
        {
            string? type = entity.GetObjectType();
            string tenantId = entity.GetManagedSystemId()!;
            objectLocation? tenantLocation = await GetTenantLocationAsync(tenantId, null);
            IEdmEntityType entityType = schema.GetEntityType(type!);
            if (tenantLocation is null) return Array.Empty<objectLocation>();
            // Type names are compared case-insensitively.
            if (path.EntityType.FullTypeName().Equals("microsoft.graph.administrativeUnit", StringComparison.OrdinalIgnoreCase))
            {
                string id = path.LastKey;
                objectLocation[] units = await GetUnitLocationsAsync(tenantId, id, tenantLocation);
                return units;
            }
            else if (path.EntityType.FullTypeName().Equals("microsoft.graph.channel", StringComparison.OrdinalIgnoreCase))
            {
                objectLocation[] channels = await GetChannelLocationAsync(path, tenantLocation, entity);
                return channels;
            }
            else
            {
                logger.DebugFormat("Object '{0}': {1} not supported", type!, path.EntityType.FullTypeName());
                return Array.Empty<objectLocation>();
            }
        }

        /// <summary>
        /// Acts only on records with a non-empty system id, a nested type of administrativeUnit and
        /// an original id that parses as a GUID; any other record returns with the cache untouched.
        /// </summary>
        public async Task UpdateAsync(GraphObject historyRecord)
        {
            string? objectId = historyRecord?.GetOriginalId();
            string? systemId = historyRecord?.GetManagedSystemId();
            string? type = historyRecord?.GetNestedType();
            if (string.IsNullOrEmpty(systemId) || !"microsoft.graph.administrativeUnit".Equals(type, StringComparison.OrdinalIgnoreCase) || !Guid.TryParse(objectId, out Guid unitId)) return;
            objectLocation? tenantLocation = await GetTenantLocationAsync(systemId);
            if (tenantLocation is null) return;
            // On a cache miss this loads every unit of the tenant, so the first record for a
            // tenant can trigger a full reload.
            IEnumerable<AdminUnit> cacheUnits = await GetTenantUnitsAsync(systemId, tenantLocation);
            objectChangeType changeType = historyRecord.Get<objectChangeType>("changeType");
            AdminUnit? existingUnit = cacheUnits.FirstOrDefault(u => u.Id == unitId);
            if (changeType == objectChangeType.deleted)
            {
                // Remove current unit
                if (existingUnit != null)
                {
                    // The filtered array replaces the cached list, because the cached sequence
                    // itself is never changed in place.
                    cacheUnits = cacheUnits.Where(u => u != existingUnit).ToArray();
                    cacheService.SetAbsolute(GetCacheKey(systemId), cacheUnits, default);
                }
            }
            else
            {
                // Create or update existing unit
                AdminUnit? unit = await GetUnitAsync(tenantLocation, objectId!);
                if (unit is not null)
                {
                    // A unit that is already cached is updated on the cached instance itself, so
                    // no new cache write is needed; a new unit is appended and the extended array
                    // is written back. When the fetch returns null, the cache is left as it was.
                    if (existingUnit != null)
                    {
                        existingUnit.Name = unit.Name;
                        existingUnit.LocationName = unit.LocationName;
                        existingUnit.Members = unit.Members;
                    }
                    else
                    {
                        cacheService.SetAbsolute(GetCacheKey(systemId), cacheUnits.Append(unit).ToArray(), default);
                    }
                }
            }
        }

        #endregion

        #region Support Members

        /// <summary>
        /// A dictionary hit is returned at once and the tenant argument is ignored. Otherwise the
        /// name comes from GetName, then GetObjectName, then a request for the tenant's id and
        /// name. When no name is found, null is returned and nothing is stored, so the next call
        /// tries again.
        /// </summary>
        private async Task<objectLocation?> GetTenantLocationAsync(string tenantId, GraphObject? tenant = null)
        {
            if (tenantLocations.TryGetValue(tenantId, out objectLocation? cachedTenant)) return cachedTenant;
            var tenantName = tenant?.GetName() ?? tenant?.GetObjectName();
            if (string.IsNullOrEmpty(tenantName))
            {
                // Find tenant name
                tenant = await requestService.TryGetAsync<GraphObject>(GraphPath.Build(GraphPath.Tenants, tenantId), attributes: new[] { "id", "name" });
                tenantName = tenant?.GetName() ?? tenant?.GetObjectName();
                if (string.IsNullOrEmpty(tenantName)) return null;
            }
            cachedTenant = AllocationLocation(tenantId, "microsoft.graph.msGraphTenant", tenantName, GraphPath.Build(GraphPath.MsGraphTenants, tenantId));
            // When a concurrent call stored an entry first, TryAdd keeps that entry and this call
            // still returns its own equal instance.
            tenantLocations.TryAdd(tenantId, cachedTenant);
            return cachedTenant;
        }

        /// <summary>
        /// A non-GUID id yields an empty array. Otherwise every cached unit whose member map
        /// contains the id yields a location with the unit's id, its "tenant/unit" name and its
        /// path.
        /// </summary>
        private async Task<objectLocation[]> GetUnitLocationsAsync(string tenantId, string entityId, objectLocation tenant)
        {
            if (!Guid.TryParse(entityId, out Guid parsedId)) return Array.Empty<objectLocation>();
            IEnumerable<AdminUnit> alus = await GetTenantUnitsAsync(tenantId, tenant);
            IEnumerable<AdminUnit>? memberOf = alus.Where(c => c.Members.ContainsKey(parsedId));
            if (memberOf is not null && memberOf.Any())
            {
                return memberOf.Select(c => AllocationLocation(c.IdString, "microsoft.graph.administrativeUnit", c.LocationName, c.Path)).ToArray();
            }
            else
            {
                return Array.Empty<objectLocation>();
            }
        }

        /// <summary>
        /// The team id is the part of the channel id before the first underscore: "abc_def" gives
        /// team "abc". An id with no underscore, one that starts with an underscore, or a prefix
        /// equal to "19:" yields an empty array.
        /// </summary>
        private async Task<objectLocation[]> GetChannelLocationAsync(IRequestPath path, objectLocation tenant, GraphObject entity)
        {
            // Find team by part of id in the channel id
            string? id = entity?.Get<string>("id");
            if (id is null) return Array.Empty<objectLocation>();
            int idx = id.IndexOf('_');
            if (idx < 0) return Array.Empty<objectLocation>();
            string? teamId = id[..idx];
            string? teamName = null;
            if (string.IsNullOrEmpty(teamId) || "19:" == teamId) return Array.Empty<objectLocation>();
            GraphObject? expandedTeam = await requestService.TryGetAsync<GraphObject>(GraphPath.Build(GraphPath.MsGraphTenants, tenant.id, "teams", teamId), attributes: new[] { "displayName" });
            string? depName = expandedTeam?.Get<string>("displayName");
            if (!string.IsNullOrEmpty(depName)) teamName = depName;
            // A team without a display name yields no location; otherwise the name takes the form
            // "tenantName/teamName".
            if (string.IsNullOrEmpty(teamName)) return Array.Empty<objectLocation>();
            return new[] { AllocationLocation(teamId, "microsoft.graph.team", $"{tenant.objectName}/{teamName}", GraphPath.Build(GraphPath.MsGraphTenants, tenant.id, "teams", teamId)) };
        }

        private async Task<IEnumerable<AdminUnit>> GetTenantUnitsAsync(string tenantId, objectLocation tenant)
        {
            // The loader runs only on a cache miss, and its result stays cached for
            // unitsCacheTimeout.
            IEnumerable<AdminUnit>? cacheUnits = await cacheService.GetOrAddAbsoluteAsync(GetCacheKey(tenantId), async () =>
            {
                return await LoadTenantUnitsAsync(tenantId, tenant);
            }, unitsCacheTimeout);

            return cacheUnits;
        }

        async Task<IEnumerable<AdminUnit>> LoadTenantUnitsAsync(string tenantId, objectLocation tenant)
        {
            string unitBasePath = GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "administrativeUnits");
            // Every administrative unit of the tenant is listed with only its id and display name;
            // members are filled in below.
            List<GraphObject>? units = await requestService.SearchAllAsync<GraphObject>(unitBasePath, attributes: new[] { "id", "displayName" });

            // Units that AllocateUnit rejects, such as those without a GUID id, are dropped before
            // member loading.
            AdminUnit[] cacheUnits = units.Select(u => AllocateUnit(u, tenant)).Where(c => c is not null).ToArray();

            // Units are grouped in batches of 20, and the batches are handed to PartitionAsync
            // with a count of 3.
            await cacheUnits.Batch(20).PartitionAsync(3, async (IEnumerable<AdminUnit> batch) =>
            {
                // Batch request
                await BatchUnitMembersAsync(batch.ToArray(), unitBasePath);
            });

            return cacheUnits;
        }

        private async Task BatchUnitMembersAsync(AdminUnit[] batch, string unitBasePath)
        {
            logger.Debug($"Batching {batch.Length} AUs");
            // The order of paths follows the batch order, because results are read back by index.
            string[] paths = batch.Select(c => GraphPath.Build(unitBasePath, c.IdString, "members")).ToArray();
            string[] select = new[] { "objectType", "id", "displayName" };
            IBatchReader batchReader = readerFactory.CreateBatchReader(paths, null, props: select);
            await batchReader.InitAsync();

            // read batched results
            for (int idxEntity = 0; idxEntity < batch.Length; idxEntity++)
            {
                AdminUnit unit = batch[idxEntity];

                // For unit not found (due to licensing issues), we will retrieve empty array of entities
                IEnumerable<GraphObject> members;
                try
                {
                    // A null result counts as no members. Any exception for one unit, including
                    // duplicate member ids in AllocateMembers, leaves that unit with an empty
                    // member map instead of failing the whole batch.
                    members = await batchReader.ReadAllAsync(idxEntity) ?? Enumerable.Empty<GraphObject>();
                    unit.Members = AllocateMembers(members);
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to retrieve members of AU '{unit.Name}'", ex);
                    unit.Members = new();
                }
            }
        }

        /// <summary>
        /// Returns null when the unit cannot be turned into an AdminUnit or when loading its
        /// members throws; the exception is logged as a warning.
        /// </summary>
        async Task<AdminUnit?> GetUnitAsync(objectLocation tenant, string unitId)
        {
            logger.Debug($"Getting AU {unitId} Tenant: {tenant}");
            string unitPath = GraphPath.Build(GraphPath.MsGraphTenants, tenant.id, "administrativeUnits", unitId);
            GraphObject unitEntity = await requestService.TryGetAsync<GraphObject>(unitPath, attributes: new[] { "id", "displayName" });
            AdminUnit unit = AllocateUnit(unitEntity, tenant);
            if (unit is null) return null;
            try
            {
                List<GraphObject> members = await requestService.SearchAllAsync<GraphObject>(GraphPath.Build(unitPath, "members"), attributes: new[] { "objectType", "id" });
                unit.Members = AllocateMembers(members);
                return unit;
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to get admin unit {unitId} members", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the entity or the tenant location is missing or the id is not a GUID.
        /// LocationName joins the tenant name and the unit display name with a slash.
        /// </summary>
        AdminUnit AllocateUnit(GraphObject? entity, objectLocation? tenantLocation)
        {
            if (entity is null) return null!;
            if (tenantLocation is null) return null!;
            string? idString = (entity is not null ? entity.GetId() : null);
            string? name = entity?.Get<string>("displayName");
            if (!Guid.TryParse(idString, out Guid id)) return null!;
            string path = GraphPath.Build(GraphPath.MsGraphTenants, tenantLocation.id, "administrativeUnits", idString);
            AdminUnit unit = new()
            {
                Id = id,
                IdString = idString,
                Name = name,
                LocationName = $"{tenantLocation.objectName}/{entity.Get<string>("displayName")}",
                Path = path
            };
            return unit;
        }

        /// <summary>
        /// Members whose id is not a GUID are dropped. Duplicate ids make ToDictionary throw, and
        /// both callers catch that.
        /// </summary>
        Dictionary<Guid, AdminUnitMember> AllocateMembers(IEnumerable<GraphObject> members)
        {
            var allocatedMembers = members.Select
            (
                c =>
                {
                    if (!Guid.TryParse(c.GetId(), out Guid memberId)) return null!;
                    AdminUnitMember unitMember = new()
                    {
                        Id = memberId,
                        Type = schema.GetEntityType(c.GetObjectType())
                    };
                    return unitMember;
                }
            ).Where(c => c is not null).ToDictionary(c => c.Id, c => c);
            return allocatedMembers;
        }

        /// <summary>
        /// A GUID tenant id is normalised to lowercase hyphenated form, so
        /// "3F2504E0-4F89-11D3-9A0C-0305E82C3301" and its lowercase spelling share the key
        /// "tenant_au_3f2504e0-4f89-11d3-9a0c-0305e82c3301". Other ids are used as given, and an
        /// empty id returns null.
        /// </summary>
        private string GetCacheKey(string tenantId)
        {
            if (string.IsNullOrEmpty(tenantId)) return null!;
            if (Guid.TryParse(tenantId, out Guid tenantGuid)) tenantId = tenantGuid.ToString();
            return "tenant_au_" + tenantId;
        }

        /// <summary>
        /// linkType carries the Graph type name of the location, such as the tenant, administrative
        /// unit or team type.
        /// </summary>
        private objectLocation AllocationLocation(string id, string type, string name, string path)
        {
            return new objectLocation()
            {
                id = id,
                linkType = type,
                objectName = name,
                objectPath = path
            };
        }

        private void AddUnitType(string typeName)
        {
            IEdmEntityType entityType = schema.GetEntityType(typeName);
            if (entityType is not null) unitTypes.Add(entityType);
        }

        #endregion
    }
}
