/*
 * Resolves the initiator of an audit record or event, meaning the user, service principal, domain
 * controller or managed system that caused it, into a GraphObject. Record and event readers pull
 * the initiator id, name and type hints, then hand off to one cached resolver keyed by system and
 * id or name. The resolver picks a strategy from the shape of the id: a SID goes to Active
 * Directory, a GUID to Azure, AD controllers or the managed system. It then falls back to name
 * searches, saved last-state objects and finally a placeholder object.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Audit
{
    internal sealed class InitiatorLookupService : IInitiatorLookupService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        /// <summary>
        /// Used only by the last fallback, which reads stored objects when live directory queries
        /// find nothing.
        /// </summary>
        private readonly ILastStateReader lastStateReader;
        private readonly ICacheService cacheService;
        private readonly IManagementSystems managementSystems;

        public InitiatorLookupService(ILog logger,
            IRequestService requestService,
            IManagementSystems managementSystems,
            ICacheService cacheService,
            ILastStateReader lastStateReader)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.lastStateReader = lastStateReader;
            this.cacheService = cacheService;
            this.managementSystems = managementSystems;
        }

        /// <summary>
        /// Loads the record by path and warns and returns null if it is absent. The initiator
        /// fields on the record itself are tried first; only when they yield nothing does it follow
        /// the record's auditLogId to the audit log event and read the initiator from there.
        /// </summary>
        public async Task<GraphObject> LookupAsync(IRequestPath recordPath)
        {
            GraphObject record = await this.requestService.TryGetAsync(recordPath.ToString(true));
            if (record == null)
            {
                this.logger.Warn($"Unable to find a record {recordPath}");
                return null;
            }

            GraphObject initiator = await this.GetByRecordAsync(record);
            // maybe it's a sort of a system event i.e. scheduler
            if (initiator == null)
            {
                // if audit log event is linked with events get initiator from the event
                string eventId = record.Get<string>("auditLogId", null);
                // Records without an auditLogId, or whose event no longer exists, end with a null
                // initiator.
                if (eventId != null)
                {
                    GraphObject logEvent =
                        await this.requestService.TryGetAsync(new[] { GraphPath.AuditLog, eventId });
                    if (logEvent != null)
                    {
                        initiator = await this.GetByEventAsync(logEvent);
                    }
                }
            }

            return initiator;
        }
        /// <summary>
        /// Entry point for callers that already hold the raw initiator fields; objectType is passed
        /// as null, so the AD domain controller branch of the resolver is never taken from here.
        /// </summary>
        public Task<GraphObject> LookupAsync(string systemId, string initiatorId, string initiatorName, string initiatorType = null)
        {
            return this.GetInitiatorAsync(systemId, initiatorId, initiatorName, null, initiatorType);
        }

        /// <summary>
        /// Reads initiator fields from an audit log event. Unlike the record reader it passes the
        /// event's initiatorType, which narrows the GUID and name branches, and uses targetType as
        /// the object type hint.
        /// </summary>
        private Task<GraphObject> GetByEventAsync(GraphObject logEvent)
        {
            // save auditor
            string initiatorId = logEvent.Get(nameof(initiatorId), string.Empty);
            string initiatorName = logEvent.Get(nameof(initiatorName), string.Empty);
            string objectType = logEvent.Get("targetType", string.Empty);

            // With neither an id nor a name there is nothing to match on, so a completed null task
            // is returned without touching the cache or services.
            if (string.IsNullOrEmpty(initiatorId) && string.IsNullOrEmpty(initiatorName))
            {
                return Task.FromResult<GraphObject>(null);
            }

            string initiatorType = logEvent.Get(nameof(initiatorType), string.Empty);
            string systemId = logEvent.GetManagedSystemId();
            return this.GetInitiatorAsync(systemId, initiatorId, initiatorName, objectType, initiatorType);
        }

        /// <summary>
        /// Record counterpart of GetByEventAsync: the type hint comes from nestedType and
        /// initiatorType is always null. Because of that, a GUID id is always tried as an Azure
        /// user and a name as a service principal.
        /// </summary>
        private Task<GraphObject> GetByRecordAsync(GraphObject record)
        {
            // save auditor
            string initiatorId = record.Get(nameof(initiatorId), string.Empty);
            string initiatorName = record.Get(nameof(initiatorName), string.Empty);
            string objectType = record.Get("nestedType", string.Empty);

            if (string.IsNullOrEmpty(initiatorId) && string.IsNullOrEmpty(initiatorName))
            {
                return Task.FromResult<GraphObject>(null);
            }

            string systemId = record.GetManagedSystemId();
            return this.GetInitiatorAsync(systemId, initiatorId, initiatorName, objectType, null);
        }

        private async Task<GraphObject> GetInitiatorAsync(string systemId, string initiatorId, string initiatorName,
            string objectType, string initiatorType)
        {
            // Repeats the emptiness guard because the public LookupAsync overload reaches this
            // method directly.
            if (string.IsNullOrEmpty(initiatorId) && string.IsNullOrEmpty(initiatorName))
            {
                return null;
            }

            // The id is preferred over the name in the cache key, e.g. systemId "t1", empty id and
            // name "alice" give "Initiator_t1_alice", while id "42" gives "Initiator_t1_42"
            // whatever the name.
            string name = "Initiator_" + systemId + "_" + (string.IsNullOrEmpty(initiatorId) ? initiatorName : initiatorId);
            // The whole resolution chain runs inside the cache factory with a 20-minute window, so
            // repeated lookups for the same key avoid the directory round trips.
            return await this.cacheService.GetOrAddSlideAsync(name, async () =>
            {
                GraphObject initiator = null;

                if (!string.IsNullOrEmpty(initiatorId))
                {
                    // An id starting with "S-" is treated as a Windows SID and resolved through
                    // Active Directory; this returns directly and skips every name-based fallback
                    // below.
                    if (initiatorId.StartsWith("S-"))
                    {
                        return await this.SearchUserBySidAsync(systemId, initiatorId, initiatorName);
                    }

                    // GUID ids have three meanings: a domain controller when the object type is an
                    // AD type, the managed system itself when the id matches the system id,
                    // otherwise an Azure user if the type hint allows it.
                    if (Guid.TryParse(initiatorId, out _))
                    {
                        // The null-conditional with "== true" makes a null objectType count as not
                        // AD instead of throwing.
                        if (objectType?.StartsWith("microsoft.ad") == true)
                        {
                            return await this.requestService.TryGetAsync(
                                GraphPath.Build(GraphPath.Domains, systemId, "controllers", initiatorId),
                                flow: ExecutionFlow.PrioritizeCompleteness);
                        }
                        // A GUID equal to the system id means the system acted on its own, so the
                        // managed system object is returned.
                        if (systemId.IsIdEqual(initiatorId))
                        {
                            return await this.managementSystems.TryGetSystemAsync(systemId);
                        }
                        else if (initiatorType == "microsoft.graph.user" || string.IsNullOrEmpty(initiatorType))
                        {
                            initiator = await this.TryGetAzureUserAsync(systemId, initiatorId);
                        }
                    }
                }

                bool nameNotEmpty = !string.IsNullOrEmpty(initiatorName);

                // maybe a service principal / svc principal?
                if (initiator == null && nameNotEmpty)
                {
                    // Service principals are tried before users when only a display name is known,
                    // unless the initiator type says otherwise.
                    if (initiatorType == "microsoft.graph.servicePrincipal" || string.IsNullOrEmpty(initiatorType))
                    {
                        initiator = await this.FindAzurePrincipalAsync(systemId, initiatorName);
                    }
                }

                // find by name
                if (initiator == null && nameNotEmpty)
                {
                    // The name is then tried as a user principal name, regardless of
                    // initiatorType.
                    initiator = await this.FindAzureUserByNameAsync(systemId, initiatorName);
                }

                if (initiator == null)
                {
                    // Last resort; this call never returns null, so the factory ends with an
                    // object whenever it reaches this point.
                    initiator = await this.TryGetSavedAzureInitiatorAsync(systemId, initiatorId, initiatorName);
                }

                return initiator;
            }, TimeSpan.FromMinutes(20));
        }

        /// <summary>
        /// Checks saved last-state data, first a user by original id and then a service principal
        /// by display name. If both miss, it builds a placeholder carrying the name, a guessed
        /// type, the tenant and the id, so callers still receive an object.
        /// </summary>
        private async Task<GraphObject> TryGetSavedAzureInitiatorAsync(string tenantId, string initiatorId,
            string initiatorName)
        {
            GraphObject initiator = null;
            if (!string.IsNullOrEmpty(initiatorId))
            {
                this.logger.Info($"Looking for a saved user initiator. Name: {initiatorName} ID: {initiatorId}");
                initiator = await this.lastStateReader.TryReadByOriginalIdAsync("microsoft.graph.user", initiatorId);
            }

            if (initiator == null && !string.IsNullOrEmpty(initiatorName))
            {
                this.logger.Info($"Looking for a saved svc principal initiator. Name: {initiatorName} ID: {initiatorId}");
                // The name is escaped before being placed inside the quoted filter value.
                string filter = $"displayName eq '{initiatorName.EscapeValue()}'";
                initiator = await this.lastStateReader.FindFirstAsync("microsoft.graph.servicePrincipal", filter);
            }

            if (initiator == null)
            {
                initiator = new GraphObject();
                initiator.Set("objectName", initiatorName ?? initiatorId, false);
                // The type is guessed only from whether the id is null: user when an id was
                // supplied, service principal otherwise.
                initiator.Set("objectType", initiatorId == null ? "microsoft.graph.servicePrincipal" : "microsoft.graph.user", false);
                initiator.Set("managedSystemId", tenantId, false);
                initiator.SetId(initiatorId);
            }

            return initiator;
        }

        /// <summary>
        /// Searches the tenant's servicePrincipals collection by exact display name and returns the
        /// first match or whatever SearchFirstAsync yields when none is found.
        /// </summary>
        private async Task<GraphObject> FindAzurePrincipalAsync(string tenantId, string name)
        {
            this.logger.Info($"Looking for a service principal. Name: {name} Tenant: {tenantId}");
            string filter = $"displayName eq '{name.EscapeValue()}'";
            var queryOptions = new[]
            {
                new FilterOption(filter)
            };
            return await this.requestService.SearchFirstAsync(new[] { GraphPath.MsGraphTenants, tenantId, "servicePrincipals" }, null, queryOptions);
        }

        private async Task<GraphObject> FindAzureUserByNameAsync(string tenantId, string name)
        {
            this.logger.Info($"Looking for an Azure user. Name: {name} Tenant: {tenantId}");
            // Matches on userPrincipalName, so a name given in display form will not match here.
            string filter = $"userPrincipalName eq '{name.EscapeValue()}'";
            var queryOptions = new[]
            {
                new FilterOption(filter)
            };

            var user = await this.requestService.SearchFirstAsync(new[] { GraphPath.MsGraphTenants, tenantId, "users" }, null, queryOptions);
            if (user == null)
            {
                // A miss in the live users collection is retried in the recycle bin, so recently
                // deleted users still resolve.
                user = await this.requestService.SearchFirstAsync(new[] { GraphPath.MsGraphTenants, tenantId, "recycleBin", "users" }, null, queryOptions);
            }

            return user;
        }

        private async Task<GraphObject> TryGetAzureUserAsync(string tenantId, string id)
        {
            this.logger.Info($"Looking for a user. ID: {id} Tenant: {tenantId}");
            // Direct get by id; like the name search, it falls back to the recycle bin when the
            // live object is not found.
            var user = await this.requestService.TryGetAsync(new[] { GraphPath.MsGraphTenants, tenantId, "users", id }, flow: ExecutionFlow.PrioritizeCompleteness);
            if (user == null)
            {
                user = await this.requestService.TryGetAsync(new[] { GraphPath.MsGraphTenants, tenantId, "recycleBin", "users", id }, flow: ExecutionFlow.PrioritizeCompleteness);
            }

            return user;
        }

        private async Task<string> GetDomainByAccountSidAsync(string accountSid)
        {
            // The account SID minus its last component is the domain SID, e.g.
            // "S-1-5-21-111-222-333-1104" gives "S-1-5-21-111-222-333". A SID with no dash after
            // position 0 yields null.
            int ridIndex = accountSid.LastIndexOf("-", StringComparison.Ordinal);
            if (ridIndex > 0)
            {
                string domainSid = accountSid.Substring(0, ridIndex);
                try
                {
                    var options = new QueryOption[]
                    {
                        new FilterOption($"domainSid eq '{domainSid.EscapeValue()}'")
                    };
                    var domainObject = await this.requestService.SearchFirstAsync(GraphPath.Domains, null, options,
                        flow: ExecutionFlow.PrioritizeSpeed);
                    // Returns the id of the first domain whose domainSid matches, or null; query
                    // failures are logged and also turn into null.
                    return domainObject?.GetId();
                }
                catch (Exception e)
                {
                    this.logger.Warn($"Unable to find managed domain with SID {domainSid}", e);
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a SID to an AD object through the lookupSid action on the owning domain. If the
        /// domain cannot be found or the call fails, it returns a synthetic microsoft.ad.user
        /// holding the name (or SID), domain and binary SID.
        /// </summary>
        private async Task<GraphObject> SearchUserBySidAsync(string managedSystemId, string sidSddl, string name)
        {
            string domainId = await this.GetDomainByAccountSidAsync(sidSddl);
            // When no managed domain matches the SID, the managed system id is used as the domain
            // to query instead.
            if (domainId == null)
            {
                domainId = managedSystemId;
            }

            if (domainId != null)
            {
                try
                {
                    // The domain is fetched first; the lookupSid action is executed only when it
                    // exists.
                    var adObject = await this.requestService.TryGetAsync(new[] { GraphPath.MsAdDomains, domainId },
                        flow: ExecutionFlow.PrioritizeSpeed);
                    if (adObject != null)
                    {
                        // find in system dir
                        // after an AD Domain deletion it's still possible to query objects at given RU. It's an idempotent action
                        // @cyverex.graph.lookupSid could be called explicitly, however add lookupDeleted=true to query batch
                        var bag = new Dictionary<string, object>{
                            { "objectSid", sidSddl },
                            { "lookupDeleted", true },
                            { "lookupPartialReplica", true }
                        };

                        // The bag asks the action to include deleted objects and partial replicas.
                        // A result that is not a GraphObject becomes null rather than falling
                        // through to the placeholder.
                        object res = await this.requestService.ExecuteActionAsync(
                            new[] { GraphPath.MsAdDomains, domainId, "cyverex.graph.lookupSid" }, bag);
                        return res as GraphObject;
                    }
                }
                catch (Exception e)
                {
                    this.logger.Info($"Unable to enum AD domains: {e.Message}");
                }
            }

            // Reached when the domain was not found or the query threw; the placeholder below
            // keeps the audit entry attributable.
            this.logger.Warn($"Unable to find an AD user. System: {domainId} SID: {sidSddl}");
            var user = new GraphObject();
            user.Set("objectName", name ?? sidSddl, false);
            user.SetObjectType("microsoft.ad.user");
            user.Set("managedSystemId", domainId, false);
            // objectSid is stored in binary form via SidToArray, not as the string that was passed
            // in.
            user.Set("objectSid", sidSddl.SidToArray(), false);
            return user;
        }

        // seek user by RU / path
        private async Task<GraphObject> SearchAdAsync(string[] path, string filter, IDictionary<string, StringValues> headers = null)
        {
            var options = new QueryOption[]
            {
                new FilterOption(filter)
            };
            GraphObject shadowUser = await this.requestService.SearchFirstAsync(path, new[] { "objectPath" }, options, customOptions: headers);
            if (shadowUser != null)
            {
                var user = await this.requestService.TryGetAsync(new[] { shadowUser.GetObjectPath() }, null, options,
                    flow: ExecutionFlow.PrioritizeCompleteness, customOptions: headers);
                return user;
            }

            return null;
        }
    }
}
