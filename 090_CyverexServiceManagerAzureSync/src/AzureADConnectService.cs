/*
 * Runs Azure AD Connect delta syncs and reads sync scheduler state, addressed either by sync
 * server id or by the domains a server synchronises. StartDomainSyncAsync first maps each domain
 * to a server entry, then runs one delta sync per distinct server host. Each domain is resolved by
 * checking the cache, then following the domain's syncServer link in the graph, and finally asking
 * discovery to find a server listing the domain. Resolved entries are cached per domain id with a
 * one-hour timeout. Server-id calls skip the cache and read the name and credential from the graph
 * each time.
 */
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using log4net;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.AzureSync
{ 
    public class AzureADConnectService : IAzureADConnectService
    {
        /// <summary>
        /// Pairs a host name and credential with the domain it was resolved for. SyncedDomain stays
        /// null when built from a server id alone.
        /// </summary>
        internal class ServerEntry
        {
            public GraphObject SyncedDomain { get; set; }

            public string Name { get; set; }

            public NetworkCredential Credential { get; set; }
        }

        /// <summary>
        /// The domain id is appended with no separator, so domain "d1" is cached under this prefix
        /// followed by "d1".
        /// </summary>
        private const string cacheItemPrefx = "AzureConnectShell";
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;
        private readonly ICredentialService credentialService;
        private readonly IAzureADConnectDiscovery azureSyncDiscovery;
        private readonly IAzureConnectShell azureShell;
        /// <summary>
        /// Lifetime passed with every cache write made by the domain lookup.
        /// </summary>
        private readonly TimeSpan cacheItemTimeout = TimeSpan.FromHours(1);

        public AzureADConnectService(IAzureADConnectDiscovery azureSyncDiscovery, IAzureConnectShell azureSync, ICacheService cacheService, 
                                    ICredentialService credentialService, IRequestService requestService, ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.cacheService = cacheService;
            this.credentialService = credentialService;
            this.azureSyncDiscovery = azureSyncDiscovery;
            this.azureShell = azureSync;
        }

        public async Task StartDeltaPolicyAsync(string serverId, bool waitForIdleState)
        {
            // Looks the server up by id on every call, with no caching.
            var p = await GetConnectionParamsAsync(serverId);
            await azureShell.RunDeltaPolicyAsync(p.Name, p.Credential, waitForIdleState);
        }

        public async Task<IEnumerable<GraphObject>> StartDomainSyncAsync(IEnumerable<GraphObject> domains, IActionMessages messages)
        {
            // A set, so a domain shared by several runs is returned once.
            HashSet<GraphObject> succeeded = new();
            var serverEntries = await GetSyncServersByDomainsAsync(domains);
            if (serverEntries?.Any() == true)
            {
                // One sync per host even when it serves several domains. The first entry's
                // credential for that host is used.
                foreach (var server in serverEntries.DistinctBy(p => p.Name))
                {
                    try
                    {
                        if (messages is not null) await messages.ReportAsync(Messages.AzureSync_RunningSync, server.Name);
                        await azureShell.RunDeltaPolicyAsync(server.Name, server.Credential, true);
                        // Once a host syncs, every domain mapped to that host counts as succeeded.
                        succeeded.UnionWith(serverEntries.Where(p => p.Name.Is(server.Name)).Select(p => p.SyncedDomain));
                    }
                    catch (Exception e)
                    {
                        // A failing host is logged and reported, and the loop moves on. Its
                        // domains are left out of the result.
                        logger.Warn("Failed to run AD sync " + server.Name, e);
                        if (messages is not null) await messages.ReportWarningAsync(Messages.AzureSync_RunningSyncFailed, server.Name, e.Message);
                    }
                }
            }
            // Domains with no resolvable server, or whose server failed, are absent, so an empty
            // input gives an empty result.
            return succeeded;
        }

        private async Task<IEnumerable<ServerEntry>> GetSyncServersByDomainsAsync(IEnumerable<GraphObject> domains)
        {
            // Null or empty input returns an empty list without touching the cache or the graph.
            if (domains?.Any() != true)
            {
                logger.Warn("Empty domain list on running delta sync");
                return Enumerable.Empty<ServerEntry>();
            }
            Dictionary<string, ServerEntry> servers = new();

            //locate servers in cache
            var notCached = domains.Where(item =>
            {
                // This filter is deferred. It runs, and fills servers from cache hits, only when
                // the foreach below enumerates it.
                var cacheKey = cacheItemPrefx + item.GetId();
                ServerEntry server = null;
                if (cacheService.TryGetValue(cacheKey, out server))
                {
                    servers[item.GetId()] = server;
                    return false;
                }
                return true;
            });

            //refresh caches for remainder
            foreach (var item in notCached)
            {
                // Returns null when the domain has no syncServer link. A null name also leaves the
                // domain for discovery.
                var server = await GetDomainSyncServerAsync(item);
                if (server?.Name is not null)
                {
                    // GetConnectionParamsAsync does not know the domain, so it is attached here
                    // before caching.
                    server.SyncedDomain = item;
                    servers[item.GetId()] = server;
                    cacheService.SetSlide(cacheItemPrefx + item.GetId(), server, cacheItemTimeout);
                }
            }

            //try to populate remainder
            notCached = domains.Where(item => !servers.ContainsKey(item.GetId()));
            // The filter is re-evaluated against servers, so only domains still unmapped after
            // both earlier steps reach discovery. Discovery runs at most once per call.
            if (notCached.Any())
            {
                var syncServers = await azureSyncDiscovery.DiscoverAsync();
                foreach (var item in notCached)
                {
                    //find a discoverd server for the given domain
                    var server = syncServers.FirstOrDefault(syncServer => syncServer.DomainIds.Any(id => id.IsIdEqual(item.GetId())));
                    if (server is null)
                    {
                        logger.Warn($"Unable to discover an AD Connect machine for domain: {item}");
                        continue;
                    }

                    // The credential comes from the server's own domain, not from a stored
                    // sync-server credential, and may be null.
                    var serverCred = await GetDomainCredenialAsync(server.ServerDomainId);
                    var res = new ServerEntry
                    {
                        SyncedDomain = item,
                        Name = server.Server.Host,
                        Credential = serverCred
                    };
                    // Repeated domain ids are skipped by the deferred filter once their id is
                    // added here.
                    servers[item.GetId()] = res;
                    cacheService.SetSlide(cacheItemPrefx + item.GetId(), res, cacheItemTimeout);
                }
            }

            // Several domains can share one sync server, so the list keeps one entry per domain
            // and the caller runs each server's sync only once.
            return servers.Values //one entry per domain (the caller picks distinct servers)
                .ToArray();
        }

        public async Task<SyncScheduler> GetSchedulerAsync(string serverId)
        {
            var p = await GetConnectionParamsAsync(serverId);
            return await azureShell.GetSchedulerAsync(p.Name, p.Credential);
        }

        private async Task<ServerEntry> GetDomainSyncServerAsync(GraphObject domain)
        {
            try
            {
                // Builds the path domains/{id}/syncServer. The nameof yields "syncServer".
                var server = await requestService.GetAsync(GraphPath.Build(GraphPath.Domains, domain.GetId(), nameof(managedPartition.syncServer)));
                var id = server.GetId();
                return await GetConnectionParamsAsync(id);
            }
            catch (ObjectNotFoundException)
            {
                // Only a missing object is swallowed, so the caller falls back to discovery. Other
                // errors propagate.
                return null;
            }
        }

        private async Task<NetworkCredential> GetDomainCredenialAsync(string domainId)
        {
            var creds = await credentialService.GetDomainCredentialAsync(domainId);
            // Null when no credential is stored for the domain.
            return creds?.Credential?.GetNetworkCredential();
        }

        private async Task<ServerEntry> GetConnectionParamsAsync(string serverId)
        {
            // Reads the server through the azureADConnectServer path, fetching only the name and
            // credential properties.
            var azureADConnect = await requestService.GetAsync(GraphPath.Build(GraphPath.SyncServers, serverId, "cyverex.graph.azureADConnectServer"),
                                                                            new string[] { "name", "credential" });
            var ad = azureADConnect.Get<passwordCredential>("credential");
            // Credential is null if the server has no stored credential.
            return new ServerEntry
            {
                Name = azureADConnect.GetName(),
                Credential = ad?.GetNetworkCredential()
            };
        }
    }
}
