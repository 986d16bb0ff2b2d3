/*
 * Resolves an objectSid to a graph object by searching the domain controller, then the domain's
 * global catalog, then optionally every other forest tree through the global catalog. Each
 * directory hit yields only objectGuid, isDeleted and its DN, which are used to build a graph URL
 * fetched locally through the request service. That URL uses the object's partition context when
 * one is known, or the domain id with global catalog and show-deleted headers otherwise. Lookup
 * failures at each level are logged and become null.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using SearchRequest = System.DirectoryServices.Protocols.SearchRequest;
using SearchResponse = System.DirectoryServices.Protocols.SearchResponse;

namespace Cyverex.ServiceManager.ActiveDirectory.Lookup
{
    internal sealed class SidLookupService : ISidLookupService
    {
        private readonly ILog logger;

        private readonly IAdDomainManager domainManager;

        private readonly IRequestService requestService;

        private readonly IPartitionLookup partitionLookup;

        public SidLookupService(IAdDomainManager domainManager, IPartitionLookup partitionLookup, IRequestService requestService, ILog logger)
        {
            this.logger = logger;
            this.domainManager = domainManager;
            this.requestService = requestService;
            this.partitionLookup = partitionLookup;
        }

        public async Task<securityPrincipal?> LookupPrincipalAsync(string domainId, string objectSid, bool forestWide)
        {
            // Only id, objectName and objectPath are requested, which is all the principal below
            // is built from.
            var principal = await LookupAsync(domainId, objectSid, forestWide, true, "id", "objectName", "objectPath");
            if (principal != null)
            {
                var result = new securityPrincipal()
                {
                    sid = objectSid,
                    id = principal.GetId(),
                    objectName = principal.GetObjectName(),
                    objectPath = principal.GetObjectPath(),
                    linkType = principal.GetObjectType()
                };
                return result;
            }
            return null;
        }

        public async Task<GraphObject?> LookupAsync(string domainId, string objectSid, bool forestWide, bool searcheDeleted, params string[] attributes)
        {
            try
            {
                var domain = await domainManager.TryGetByIdAsync(domainId);
                if (domain == null)
                {
                    return null;
                }

                // Domain connection first; the second call repeats the search on the global
                // catalog under the same domain DN.
                var result = await SearchAsync(domain, domain.DistinguishedName, objectSid, searcheDeleted, false, attributes);
                if (result == null)
                {
                    result = await SearchAsync(domain, domain.DistinguishedName, objectSid, searcheDeleted, true, attributes);
                }

                // A hit, or a request not marked forest-wide, ends the lookup here.
                if (result != null || !forestWide)
                {
                    return result;
                }

                var forest = await domainManager.GetDomainForestInfoAsync(domainId);
                // The domain's own tree is skipped because both passes above already covered it;
                // other trees are searched on the GC and the first hit wins.
                foreach (var tree in forest.Trees.Where(item => !item.Equals(domain.DistinguishedName, StringComparison.OrdinalIgnoreCase)))
                {
                    result = await SearchAsync(domain, tree, objectSid, searcheDeleted, true, attributes);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, including one from loading the domain or forest, is logged only at
                // debug level and yields null.
                logger.Debug($"Failed to lookup SID {objectSid}: {e.Message}");
            }

            return null;
        }

        private async Task<SearchResultEntry?> SearchBySidAsync(Contracts.IConnection connection, string dn, string objectSid, bool showDeleted)
        {
            try
            {
                // The SID string is converted to its byte form for a binary-match filter.
                var filter = LdapFilterUtils.GetObjectSidFilter(objectSid.SidToArray());
                // Only objectGuid and isDeleted are fetched, because SearchAsync needs just these
                // plus the DN to build the graph URL.
                var request = new SearchRequest(dn, filter, SearchScope.Subtree, "objectGuid", "isDeleted");
                if (showDeleted)
                {
                    request.Controls.Add(new ShowDeletedControl());
                }
                var response = await connection.ExecuteAsync<SearchResponse>(request);
                // The first entry is taken if several match.
                return response.Entries.Count == 0 ? null : response.Entries[0];
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to find by SID: {objectSid}", e.Translate());
            }

            return null;
        }

        private async Task<GraphObject?> SearchAsync(AdDomain domain, string dn, string objectSid, bool showDeleted, bool partialReplica, IEnumerable<string> attributes)
        {
            try
            {
                // A partialReplica search uses the global catalog; a domain without one returns
                // null.
                var connection = partialReplica ? domain.GcConnection : domain.Connection;
                if (connection == null)
                {
                    return null;
                }

                var result = await SearchBySidAsync(connection, dn, objectSid, showDeleted);
                if (result == null)
                {
                    return null;
                }

                var objectGuid = result.Attributes.GetGuidValue("objectGuid");
                var deleted = result.Attributes.GetBoolValue("isDeleted");
                var partition = await partitionLookup.GetByObjectDnAsync(result.DistinguishedName, domain.ForestName);
                if (partition?.ContextId != null)
                {
                    // A known partition context gives the URL, and isDeleted picks deletedObjects
                    // or directoryObjects.
                    var url = GraphPath.BuildAdEntity(partition.ForestName, partition.ContextId, deleted ? "deletedObjects" : "directoryObjects", objectGuid.ToString());
                    return await requestService.TryGetAsync(url, attributes, null, ExecutionFlow.Local);
                }

                // With no partition context, the request carries headers asking for the global
                // catalog plus deleted and recycled objects, so the object can still be fetched
                // under the domain id.
                var headers = new Dictionary<string, StringValues>()
                {
                    { "useGlobalCatalog", bool.TrueString },
                    { "showDeletedObjects", bool.TrueString },
                    { "showRecycledObjects", bool.TrueString }
                };
                var urlGc = GraphPath.BuildAdEntity(domain.ForestName, domain.Id, deleted ? "deletedObjects" : "directoryObjects", objectGuid.ToString());
                return await requestService.TryGetAsync(urlGc, attributes, null, ExecutionFlow.Local, true, headers);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to find by SID: {objectSid}", e.Translate());
            }

            return null;
        }
    }
}
