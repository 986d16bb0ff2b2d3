/*
 * Enriches and reconciles OAuth2 permission grants of service principals by hooking into the
 * request pipeline of the base Policy. On get and search of the permission-grant entity for a
 * service principal, it reads the live grants from Microsoft Graph by client id. It splits each
 * grant's space-separated scope into one permissionGrant per scope, with the composite id
 * "{grantId}:{scope}", and stores them under va_permissionGrants. Identity soft links and each
 * resource's published permission scopes are first read in batches into a shared cache with a
 * 30-minute absolute expiry, so most of the per-grant lookups that follow hit the cache. On
 * modify, DiffItems compares the submitted grant list with the last stored state, and the result
 * is written back as va_effectiveToAdd, va_effectiveToUpdate and va_effectiveToDelete. On create,
 * history records of service principal changes that touch preferredSingleSignOnMode are marked
 * with restore = Disabled.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Policy that manages service principal grant data of different types.
    /// </summary>
    public sealed class ServicePrincipalPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Joins a Graph grant id and one scope token into a composite permissionGrant id, and
        /// DiffItems splits it again. Only the first segment counts as the grant id, so
        /// "abc:User.Read" has the grant id "abc".
        /// </summary>
        private const string IdDelimiter = ":";

        /// <summary>
        /// These schema types are resolved once in the constructor. The hooks compare request
        /// entity types against them with ==, which for these interface types is reference
        /// equality.
        /// </summary>
        private readonly IEdmEntityType grantType;
        private readonly IEdmEntityType servicePrincipalType;
        private readonly IEdmEntityType permissionGrantEntityType;
        private readonly ICacheService cacheService;
        private readonly IRequestService requestService;
        private readonly ILastStateReader lastStateReader;
        private readonly IGraphComparator graphComparator;
        private readonly IReaderFactory readerFactory;
        private readonly Office365.Contracts.IBulkReader bulkReader;
        private readonly IRuntimeQuery runtimeQuery;
        private readonly IEdmEntityType historyRecordType;
        /// <summary>
        /// This is the absolute lifetime of every cache entry the class writes, both identity soft
        /// links and published permission scopes.
        /// </summary>
        private readonly TimeSpan cacheTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// PreCreateAsync attaches this category to qualifying history records.
        /// </summary>
        private readonly objectCategory disabledRestoreCategory = new objectCategory { name = "restore", value = "Disabled" };

        /// <summary>
        /// Initializes a new instance of the <see cref="ServicePrincipalPolicy"/>
        /// </summary>
        public ServicePrincipalPolicy(ILog logger, ISchema schema, IRequestService requestService, ILastStateReader lastStateReader, ICacheService cacheService, IGraphComparator graphComparator, IReaderFactory readerFactory, IRuntimeQuery runtimeQuery, Office365.Contracts.IBulkReader bulkReader)
            : base(logger, PolicyType.Builtin, BuiltinPolicyId.ServicePrincipal)
        {
            this.grantType = schema.GetEntityType("microsoft.graph.oAuth2PermissionGrant");
            this.servicePrincipalType = schema.GetEntityType("microsoft.graph.servicePrincipal");
            this.permissionGrantEntityType = schema.GetEntityType("cyverex.graph.permissionGrantEntity");
            this.historyRecordType = schema.GetEntityType("cyverex.graph.historyRecord");
            this.requestService = requestService;
            this.cacheService = cacheService;
            this.lastStateReader = lastStateReader;
            this.graphComparator = graphComparator;
            this.readerFactory = readerFactory;
            this.runtimeQuery = runtimeQuery;
            this.bulkReader = bulkReader;
        }

        /// <inheritdoc/>
        public override Task PreCreateAsync(CreateRequest request)
        {
            // Only history records are inspected, and every other created entity passes through
            // unchanged.
            if (request.EntityType == this.historyRecordType)
            {
                GraphObject item = request.Item;
                string nestedType = item.Get<string>("nestedType");

                // nestedType is compared with the string form of the service principal type, so
                // only history records about service principals qualify.
                if (!string.IsNullOrEmpty(nestedType) && this.servicePrincipalType.ToString() == nestedType)
                {
                    // A missing modifiedProperties value defaults to an empty array, so the
                    // Contains check below returns false instead of failing on null.
                    IEnumerable<string> modifedProperties = item.Get<string[]>("modifiedProperties", Array.Empty<string>());
                    if (modifedProperties.Contains("preferredSingleSignOnMode"))
                    {
                        item.SetCategory(this.disabledRestoreCategory);
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override async Task PreSearchAsync(SearchRequest request)
        {
            // Grants are attached only to permission-grant searches whose main entity is the
            // service principal type or a type whose direct base type is it.
            if (request.EntityType == this.permissionGrantEntityType)
            {
                IEdmEntityType permissionGrantMainEntityType = request.GetMainEntityType();
                IEdmEntityType permissionGrantMainEntityTypeBaseType = (IEdmEntityType)permissionGrantMainEntityType.BaseType;
                if (permissionGrantMainEntityTypeBaseType == this.servicePrincipalType || permissionGrantMainEntityType == this.servicePrincipalType)
                {
                    // The tenant id is captured now, because the handler runs later, once for each
                    // page of results.
                    string tenantId = request.Path.GetTenantId();

                    // For each page, the handler fills va_permissionGrants on every item with one
                    // batched read rather than one call per item.
                    request.SetPageReadHandler((page, _) => this.PopulatePermissionGrantsBulkAsync(page, tenantId, request));
                }
            }
        }

        /// <summary>
        /// Builds a scope string from the distinct scopeValue entries, with a leading space. For
        /// example, the values User.Read, Mail.Read and User.Read give " User.Read Mail.Read".
        /// </summary>
        private static string ScopeToString(IEnumerable<permissionGrant> values)
        {
            IEnumerable<string> ids = values.Select(x => x.scopeValue).Distinct();
            return $" {string.Join(" ", ids)}";
        }

        /// <inheritdoc/>
        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (request.EntityType == this.permissionGrantEntityType)
            {
                // Wraps a grant in an entity that shares the same property dictionary. The cast
                // throws InvalidCastException if Properties is not a SortedDictionary.
                Func<permissionGrant, permissionGrantEntity> created2Entry = c => new permissionGrantEntity { Properties = (SortedDictionary<string, object>)c.Properties };

                UpdateEntityRequest modifyRequest = (UpdateEntityRequest)request;
                GraphObject changes = modifyRequest.Item;
                // Incoming values under these keys are dropped first, so the keys set below come
                // only from the diff computed in this method.
                changes.Remove("va_toDelete");
                changes.Remove("va_effectiveToDelete");
                changes.Remove("va_toCreate");
                changes.Remove("va_effectiveToCreate");

                // Over range
                IEnumerable<permissionGrant> newItems = changes.Get("va_permissionGrants", Array.Empty<GraphObject>()).Select(x => x.ToDerivedType<permissionGrant>());
                // The service principal's key in the request path is its original (live) id.
                string dependsOnValue = request.Path.LastKeyByType(this.servicePrincipalType);
                // Matches stored grant entities whose service principal id equals "id:" followed
                // by the live id taken from the path.
                string query = $"{servicePrincipalType}/id eq 'id:{dependsOnValue}'";
                // ToArray reads the stored state once, because it is enumerated many times below.
                IEnumerable<permissionGrantEntity> rangeResult = (await lastStateReader.FindAsync(permissionGrantEntityType.FullTypeName(), query)).Select(g => g.ToDerivedType<permissionGrantEntity>()).ToArray();

                this.logger.Info($"Setting values on target");

                // This operand is built from the schema's scopeType property via
                // GetEnumTypeMember(2). It is used only in the non-user duplicate filter below.
                string scopeTypeString = grantType.DeclaredProperties.Single(x => x.Name == "scopeType").GetEnumTypeMember(2);

                // Tracks grant ids already handled, so the AllPrincipals block below runs at most
                // once per id.
                ISet<string> visited = new HashSet<string>();
                IEnumerable<permissionGrant> currentItems = rangeResult.Select(g => g.ToDerivedType<permissionGrant>());
                // Splits the grants into removed, updated and created lists. See the worked
                // example in DiffItems.
                this.DiffItems(newItems, currentItems, out IEnumerable<permissionGrant> deletedGrants, out IEnumerable<permissionGrant> updatedGrants, out IEnumerable<permissionGrant> createdGrants);

                List<GraphObject> toDelete = new();
                foreach (permissionGrant g in deletedGrants)
                {
                    string grantId = g.id;

                    // If grant is to be deleted skip reverted scope
                    bool isGrantDeleted = deletedGrants.Any(x => x.id == grantId);
                    if (!isGrantDeleted)
                    {
                        // Revert scope change
                        IEnumerable<permissionGrantEntity> entries = rangeResult.Where(x => x.id == grantId);
                        if (!entries.Any())
                        {
                            throw new InvalidOperationException($"Grant with id '{grantId}' not found");
                        }

                        foreach (GraphObject item in entries)
                        {
#pragma warning disable IDE0008 // Use 'var' keyword instead of explicit type (because there is  non var usage too in this case)
                            permissionGrant grant = item.ToDerivedType<permissionGrant>();
#pragma warning restore IDE0008
                            grant.Set("scope", newItems.Where(x => x.id.StartsWith($"{grant.id}:")).Select(x => x.Get<string>("scope")).FirstOrDefault() ?? ScopeToString(currentItems.Where(x => x.id.StartsWith($"{grant.id}:"))));
                            item.Set("va_effectiveToUpdate", grant.Properties);
                        }

                        continue;
                    }

                    if (!visited.Contains(grantId))
                    {
                        visited.Add(grantId);

                        // For an admin-consent grant with more than one stored entry under its id
                        // prefix, this decides whether the grant's own scope entry is put on the
                        // add list again.
                        if (g.consentType == consentType.AllPrincipals)
                        {
                            IEnumerable<permissionGrantEntity> entries = rangeResult.Where(x => x.id.StartsWith($"{grantId}:"));
                            int count = entries.Count();

                            if (count > 1)
                            {
                                // scopeVal is the composite id of this grant's own scope entry.
                                // targetFilter matches stored non-user grants with the same scope
                                // type, client, resource and scope value.
                                string scopeVal = $"{grantId}:{g.scopeValue}";
                                string targetFilter = $"{scopeTypeString} eq '{g.scopeType}' and principal/type ne 'User' and clientId eq '{g.client.id}' and targetObject/id eq '{g.resource.id}' and scopeValue eq '{g.scopeValue}'";
                                // existsWithOtherClientId is true when a stored entity of this
                                // service principal, other than scopeVal, also matches
                                // targetFilter. In that case nothing is re-added.
                                bool existsWithOtherClientId = await lastStateReader.FindAsync(permissionGrantEntityType.FullTypeName(), query + $" and {targetFilter} and id ne '{scopeVal}'")
                                    .ContinueWith(t => t.Result.Any(), TaskScheduler.Current);

                                // should always delete # grant, because if user grants are deleted the
                                // # grant is not automatically deleted and if user grant deleted is last
                                // user grant existing the # grant remains
                                {
                                    // SingleOrDefault throws InvalidOperationException if more
                                    // than one stored entry has the id scopeVal.
                                    permissionGrantEntity item = entries.SingleOrDefault(x => x.id == scopeVal);
                                    // The entry is re-added only when it exists and every other
                                    // entry with the same prefix is itself in deletedGrants, so no
                                    // sibling entry would survive.
                                    if (item is not null && !entries.Any(x => x.id.StartsWith($"{grantId}:") && !deletedGrants.Any(v => v.id == x.id) && x.id != scopeVal))
                                    {
                                        permissionGrantEntity def = item.ToDerivedType<permissionGrantEntity>();
                                        if (!existsWithOtherClientId)
                                        {
                                            this.logger.Debug($"Adding to add list '{def.id}'");
                                            changes.Set("va_effectiveToAdd", def.Properties);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Per-user (Principal) grants are always deleted. Admin grants are deleted
                    // only when they are not also in updatedGrants and no stored entry has an id
                    // starting with the grant id plus ":".
                    bool doDelete = false;
                    if (g.consentType == consentType.Principal)
                    {
                        doDelete = true;
                    }
                    else if (g.consentType == consentType.AllPrincipals)
                    {
                        if (!updatedGrants.Any(v => v.id == grantId))
                        {
                            doDelete = !rangeResult.Any(v => v.id.StartsWith($"{grantId}:"));
                        }
                    }

                    if (doDelete)
                    {
                        this.logger.Debug($"Adding to delete list '{g.id}'");
                        // First throws InvalidOperationException if no stored entity has exactly
                        // this id.
                        toDelete.Add(rangeResult.First(x => x.id == g.id));
                    }
                }

                // An updated grant with a stored counterpart gets the submitted scope copied onto
                // that entry. The scope comes from the first submitted item whose id starts with
                // this id plus ":", so it is null when no item does.
                foreach (permissionGrant g in updatedGrants)
                {
                    IEnumerable<permissionGrantEntity> entries = rangeResult.Where(x => x.id == g.id);
                    if (entries.Any())
                    {
                        string scope = newItems.Where(x => x.id.StartsWith($"{g.id}:")).Select(x => x.Get<string>("scope")).FirstOrDefault();
                        foreach (GraphObject item in entries)
                        {
                            permissionGrantEntity entryValue = item.ToDerivedType<permissionGrantEntity>();
                            entryValue.Set("scope", scope);
                            changes.Set("va_effectiveToUpdate", entryValue.Properties);
                        }
                    }
                    else
                    {
                        // When there is no stored counterpart, the submitted grant itself is sent
                        // as the update.
                        permissionGrantEntity entry = created2Entry(g);
                        this.logger.Debug($"Adding to update list '{entry.id}'");
                        changes.Set("va_effectiveToUpdate", entry.Properties);
                    }
                }

                foreach (permissionGrant g in createdGrants)
                {
                    // Every created grant, with all of its scope entries, is converted to an
                    // entity and placed on the add list.
                    permissionGrantEntity entry = created2Entry(g);
                    this.logger.Debug($"Adding to add list '{entry.id}'");
                    changes.Set("va_effectiveToAdd", entry.Properties);
                }

                // The delete key is set only when something is to be removed, so an empty delete
                // list is never written to changes.
                if (toDelete.Count != 0)
                {
                    this.logger.Debug($"Adding to delete list {toDelete.Count} items");
                    changes.Set("va_effectiveToDelete", toDelete.ToArray());
                }
            }
        }

        /// <summary>
        /// Diffs the items.
        /// </summary>
        /// <param name="newItems">The new items.</param>
        /// <param name="currentItems">The current items.</param>
        /// <param name="removedItems">The removed items.</param>
        /// <param name="updatedItems">The updated items.</param>
        /// <param name="createdItems">The created items.</param>
        public void DiffItems(IEnumerable<permissionGrant> newItems, IEnumerable<permissionGrant> currentItems, out IEnumerable<permissionGrant> removedItems, out IEnumerable<permissionGrant> updatedItems, out IEnumerable<permissionGrant> createdItems)
        {
            // getGrantId takes the text before the first ":" in the id, so all scope entries of
            // one Graph grant share a key. removedComparer compares on this key, and
            // createdComparer compares on the full id.
            Func<permissionGrant, object> getGrantId = g => g.Get<string>(PropName.Id).Split(IdDelimiter).First();
            KeyComparer<permissionGrant> removedComparer = new(getGrantId);
            KeyComparer<permissionGrant> createdComparer = new(new[] { nameof(permissionGrant.id) });

            // Except returns distinct elements under the comparer, so removedItems holds one item
            // per grant id that is absent from newItems, not one per scope.
            removedItems = currentItems.Except(newItems, removedComparer).ToList();
            List<permissionGrant> createdGrants = newItems.Except(currentItems, removedComparer).ToList();
            // Extends the created set to every submitted scope entry of a new grant id, with
            // duplicates removed by full id.
            createdItems = createdGrants.Union(newItems.Where(x => createdGrants.Any(y => getGrantId(x).Equals(getGrantId(y)))), createdComparer).ToList();
            // Example: current is g1:A, g1:B, g2:C and new is g1:A, g3:D, g3:E. That gives removed
            // = [g2:C], createdGrants = [g3:D], created = [g3:D, g3:E] and updated = [g1:A]. The
            // dropped scope g1:B appears in none of the lists.
            updatedItems = newItems.Except(removedItems, createdComparer).Except(createdItems, createdComparer).ToList();
        }

        private async Task PopulatePermissionGrantsBulkAsync(IEnumerable<GraphObject> items, string tenantId, SearchRequest request)
        {
            // Reads the grants for all service principals on the page in one batch.
            string[] servicePrincipalIds = items.Select(c => c.Get<string>(PropName.Id)).ToArray();
            Dictionary<string, List<permissionGrant>> results = await GetLivePermissionGrantsAsync(servicePrincipalIds, tenantId);

            foreach (GraphObject item in items)
            {
                string id = item.Get<string>(PropName.Id);
                // Items whose grant read failed have no entry in results, so va_permissionGrants
                // stays unset on them.
                if (results.TryGetValue(id, out List<permissionGrant> result))
                {
                    item.Set("va_permissionGrants", result.ToArray());
                }
            }
        }

        /// <inheritdoc/>
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.EntityType == this.permissionGrantEntityType)
            {
                IEdmEntityType permissionGrantMainEntityType = request.GetMainEntityType();
                IEdmEntityType permissionGrantMainEntityTypeBaseType = (IEdmEntityType)permissionGrantMainEntityType.BaseType;
                if (permissionGrantMainEntityTypeBaseType == this.servicePrincipalType || permissionGrantMainEntityType == this.servicePrincipalType)
                {
                    // Fills va_permissionGrants with the live grants first, which throws when the
                    // live read for this id stored nothing.
                    await this.PopulatePermissionGrantsAsync(request);

                    GraphObject item = request.GetResponse().Item;
                    permissionGrant[] permissionGrants = item.Get<permissionGrant[]>("va_permissionGrants");
                    if (permissionGrants is not null && permissionGrants.Length != 0)
                    {
                        // The first per-user grant is the change reference.
                        permissionGrant changeReferencePermissionGrant = permissionGrants.FirstOrDefault(x => x.consentType == consentType.Principal);
                        if (changeReferencePermissionGrant is not null)
                        {
                            // The reference grant is the first grant whose id starts with the
                            // change reference's id minus its last three characters, and it can be
                            // the change reference itself.
                            permissionGrant referencePermissionGrant = permissionGrants.FirstOrDefault(x => x.id.StartsWith(changeReferencePermissionGrant.id.Substring(0, changeReferencePermissionGrant.id.Length - 3)));
                            if (referencePermissionGrant is not null)
                            {
                                // The modified time comes from the reference grant. The last
                                // modifier comes from the change reference and falls back to the
                                // reference grant.
                                item.Set(PropName.ModifiedDateTime, referencePermissionGrant.Get(PropName.ModifiedDateTime));
#pragma warning disable CS0618
                                item.Set(PropName.LastModifiedBy, changeReferencePermissionGrant.Get(PropName.LastModifiedBy) ?? referencePermissionGrant.Get(PropName.LastModifiedBy));
#pragma warning restore CS0618
                            }
                        }

                        // needed, otherwise it overrides va_permissionGrants with a empty array
                        item.Set("va_permissionGrants", permissionGrants);
                    }
                    else
                    {
                        // With no grants, the property is set to an empty array instead of being
                        // left null.
                        item.Set("va_permissionGrants", Array.Empty<object>());
                    }
                }
            }
        }

        private async Task PopulatePermissionGrantsAsync(GetObjectRequest request)
        {
            GraphObject item = request.GetResponse().Item;
            string id = item.Get<string>(PropName.Id);

            Dictionary<string, List<permissionGrant>> results = await this.GetLivePermissionGrantsAsync(new List<string> { id }, request.Path.GetTenantId());

            // The indexer throws KeyNotFoundException when GetOAuth2PermissionGrants stored
            // nothing for this id, for example after a failed read.
            item.Set("va_permissionGrants", results[id].ToArray());
        }

        private async Task<Dictionary<string, List<permissionGrant>>> GetLivePermissionGrantsAsync(IEnumerable<string> servicePrincipalsIdList, string tenantId)
        {
            Dictionary<string, List<permissionGrant>> permissionGrantsMap = new();
            // The grants are keyed by service principal id. Ids whose read failed are missing from
            // this map, and so from the result.
            Dictionary<string, IEnumerable<GraphObject>> grantsMap = await this.GetOAuth2PermissionGrants(servicePrincipalsIdList, tenantId);

            // The resource and the client of each grant are both service principals, so their ids
            // are read together into the identity cache. The ids are not deduplicated here.
            string[] grantedTo = grantsMap.Values.SelectMany(c => c).Select(c => new string[] { c.Get<string>("resourceId"), c.Get<string>("clientId") }).SelectMany(c => c).ToArray();
            await this.ReadBatchIdentitiesAsync(grantedTo, tenantId, "microsoft.graph.servicePrincipal", "servicePrincipals");

            // The principal ids of all grants are read in advance as users.
            // GetIdentitySoftLinkAsync later finds them under the same cache key.
            string[] users = grantsMap.Values.SelectMany(c => c).Select(c => c.Get<string>("principalId")).ToArray();
            await this.ReadBatchIdentitiesAsync(users, tenantId, "microsoft.graph.user", "users");

            // Published scopes are read in advance for every resource, so
            // GetLivePermissionScopesOfResource below mostly hits the cache.
            string[] resources = grantsMap.Values.SelectMany(c => c).Select(c => c.Get<string>("resourceId")).ToArray();
            await this.ReadBatchPermissionScopesOfResources(resources, tenantId);

            foreach ((string servicePrincipalId, IEnumerable<GraphObject> grants) in grantsMap)
            {
                List<permissionGrant> permissionGrants = new();

                foreach (GraphObject grant in grants)
                {
                    string principalId = grant.Get<string>("principalId");
                    string resourceId = grant.Get<string>("resourceId");
                    string clientId = grant.Get<string>("clientId");
                    // Enum.Parse throws ArgumentException if Graph returns a consent type that is
                    // not in the consentType enum.
                    consentType consentType = Enum.Parse<consentType>(grant.Get<string>("consentType"));

                    string scope = grant.Get<string>("scope");

                    // These lookups use the cache filled above. A miss falls back to a live read
                    // for that id, and a null id returns a null link.
                    softLink principal = await this.GetIdentitySoftLinkAsync(principalId, tenantId, "microsoft.graph.user", "users");
                    softLink resource = await this.GetIdentitySoftLinkAsync(resourceId, tenantId, "microsoft.graph.servicePrincipal", "servicePrincipals");
                    softLink client = await this.GetIdentitySoftLinkAsync(clientId, tenantId, "microsoft.graph.servicePrincipal", "servicePrincipals");

                    GraphObject[] resourcePermissionScopes = await this.GetLivePermissionScopesOfResource(resourceId, tenantId);
                    // Indexes the resource's published scopes by value. Blank values are skipped,
                    // and a later duplicate value overwrites an earlier one.
                    Dictionary<string, GraphObject> resourcePermissionScopesMap = new();
                    foreach (GraphObject scopeItem in resourcePermissionScopes)
                    {
                        string value = scopeItem.Get<string>(PropName.Value);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            resourcePermissionScopesMap[value] = scopeItem;
                        }
                    }

                    // Creates one permissionGrant per non-blank scope token. For example, grant
                    // "abc" with scope "openid  User.Read" gives "abc:openid" and "abc:User.Read",
                    // and the empty token from the double space is filtered out.
                    foreach (string id in scope.Split(' ').Where(c => !string.IsNullOrWhiteSpace(c)))
                    {
                        permissionGrant permissionGrant = new permissionGrant
                        {
                            id = string.Join(IdDelimiter, grant.Get<string>(PropName.Id), id),
                            consentType = consentType,
                            isAdminConsent = consentType == consentType.AllPrincipals,
                            client = client,
                            principal = principal,
                            resource = resource,
                        };

                        // A token that matches a published scope gets its type, plus the
                        // user-consent or admin-consent name and description according to the
                        // consent type. scopeType parsing throws on an unknown type.
                        if (resourcePermissionScopesMap.TryGetValue(id, out GraphObject resourcePermissionScope))
                        {
                            string consentDisplayName = consentType == consentType.Principal ? "userConsentDisplayName" : "adminConsentDisplayName";
                            string consentDescription = consentType == consentType.Principal ? "userConsentDescription" : "adminConsentDescription";
                            permissionGrant.scopeType = Enum.Parse<scopeType>(resourcePermissionScope.Get<string>("type"));
                            permissionGrant.displayName = resourcePermissionScope.Get<string>(consentDisplayName);
                            permissionGrant.description = resourcePermissionScope.Get<string>(consentDescription);
                            permissionGrant.scopeValue = resourcePermissionScope.Get<string>(PropName.Value);
                        }
                        else
                        {
                            // A token with no matching published scope keeps only its raw text as
                            // scopeValue.
                            permissionGrant.scopeValue = id;
                        }

                        permissionGrants.Add(permissionGrant);
                    }
                }

                permissionGrantsMap[servicePrincipalId] = permissionGrants;
            }

            return permissionGrantsMap;
        }

        private async Task<Dictionary<string, IEnumerable<GraphObject>>> GetOAuth2PermissionGrants(IEnumerable<string> servicePrincipalIdList, string tenantId)
        {
            Dictionary<string, IEnumerable<GraphObject>> result = new();
            await this.bulkReader.ReadBatchAsync(
                servicePrincipalIdList,
                id =>
                {
                    // Sends one Graph request per service principal and filters grants by
                    // clientId, so only grants in which that principal is the client are returned.
                    return $"{GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "oauth2PermissionGrants")}?$filter={PropName.ClientId} eq '{id}'";
                },
                null,
                (servicePrincipalId, page) =>
                {
                    // The page is stored under the service principal id. A failure is only logged,
                    // which leaves that key out of result.
                    result[servicePrincipalId] = page;
                },
                (id, ex) =>
                {
                    this.logger.Warn($"Failed to retrieve PermissionGrants for {PropName.ClientId}: '{id}'", ex);
                },
                ExecutionFlow.LiveRead);
            return result;
        }

        private async Task ReadBatchIdentitiesAsync(IEnumerable<string> idList, string tenantId, string typeName, string graphName)
        {
            await this.bulkReader.ReadBatchAsync(
                idList.Where(c => this.cacheService.TryGetValue<object>($"{typeName}_{c}_{tenantId}", out _) == false),
                id =>
                {
                    return GraphPath.Build(GraphPath.MsGraphTenants, tenantId, graphName, id);
                },
                new string[] { PropName.Id, PropName.ObjectName, PropName.ObjectPath, PropName.ObjectType },
                (id, page) =>
                {
                    if (page is not null && page.Any())
                    {
                        // The first returned object is cached as a soft link. An empty result
                        // caches nothing, so a later lookup tries a live read again.
                        this.cacheService.SetAbsolute($"{typeName}_{id}_{tenantId}", page.FirstOrDefault().ToSoftLink(), this.cacheTimeout);
                    }
                    else
                    {
                        this.logger.Warn("No data for " + id);
                    }
                },
                (id, ex) =>
                {
                    this.logger.Warn($"Failed to retrieve object '{graphName}/{id}'", ex);
                },
                ExecutionFlow.Default);
        }

        private async Task ReadBatchPermissionScopesOfResources(IEnumerable<string> resourceIds, string tenantId)
        {
            await this.bulkReader.ReadBatchAsync(
                resourceIds.Where(c => this.cacheService.TryGetValue<object>($"{PropName.PublishedPermissionScopes}_{c}_{tenantId}", out _) == false),
                resourceId => GraphPath.Build(GraphPath.MsGraphTenants, tenantId, GraphNames.MsGraphServicePrincipals, resourceId),
                new string[] { PropName.Id, PropName.PublishedPermissionScopes },
                (id, page) =>
                {
                    if (page is not null && page.Any())
                    {
                        // Flattens the published scopes of all returned items into one cached
                        // array.
                        GraphObject[] publishedPermissionScopes = page.SelectMany(item => item.Get<GraphObject[]>(PropName.PublishedPermissionScopes)).ToArray();
                        this.cacheService.SetAbsolute($"{PropName.PublishedPermissionScopes}_{id}_{tenantId}", publishedPermissionScopes, this.cacheTimeout);
                    }
                    else
                    {
                        this.logger.Warn("No data for " + id);
                    }
                },
                (id, ex) =>
                {
                    this.logger.Warn($"Failed to retrieve object '{id}'", ex);
                },
                ExecutionFlow.LiveRead);
        }

        private async Task<GraphObject[]> GetLivePermissionScopesOfResource(string resourceId, string tenantId)
        {
            return await this.cacheService.GetOrAddAbsoluteAsync(
                $"{PropName.PublishedPermissionScopes}_{resourceId}_{tenantId}",
                async () =>
                {
                    // On a cache miss, reads only the id and published scopes of the resource
                    // service principal. An unreadable principal, or one with no scopes, yields an
                    // empty array.
                    GraphObject serviceprincipalItem = await this.requestService.TryGetAsync(
                        GraphPath.Build(GraphPath.MsGraphTenants, tenantId, GraphNames.MsGraphServicePrincipals, resourceId),
                        new[] { PropName.Id, PropName.PublishedPermissionScopes }
                    );

                    return serviceprincipalItem?.Get<GraphObject[]>(PropName.PublishedPermissionScopes) ?? Array.Empty<GraphObject>();
                },
                this.cacheTimeout);
        }

        private async Task<softLink> GetIdentitySoftLinkAsync(string identityId, string tenantId, string typeName, string graphName)
        {
            // A null id returns null without a cache lookup or a Graph call.
            if (identityId is null)
            {
                return null;
            }

            // Uses the same key that ReadBatchIdentitiesAsync writes. On a miss, the live lookup
            // supplies the value.
            return await this.cacheService.GetOrAddAbsoluteAsync(
                $"{typeName}_{identityId}_{tenantId}",
                async () =>
                {
                    return await this.TryLiveIdentityAsync(tenantId, identityId, graphName);
                },
                this.cacheTimeout);
        }

        private async Task<softLink> TryStoredIdentityAsync(string identityId, string typeName)
        {
            GraphObject identity = await this.lastStateReader.TryReadByOriginalIdAsync(typeName, identityId, new[] { PropName.ObjectName, PropName.ObjectPath, PropName.ObjectType });
            return identity?.ToSoftLink();
        }

        private async Task<softLink> TryLiveIdentityAsync(string tenantId, string identityId, string graphName)
        {
            // Requests only the fields needed for a soft link. A missing identity gives null, and
            // so a null link.
            GraphObject identity = await this.requestService.TryGetAsync(
                new[] { GraphPath.MsGraphTenants, tenantId, graphName, identityId },
                new[] { PropName.ObjectName, PropName.ObjectPath, PropName.ObjectType });
            return identity?.ToSoftLink();
        }
    }
}
