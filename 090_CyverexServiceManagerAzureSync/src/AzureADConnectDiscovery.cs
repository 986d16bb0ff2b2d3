/*
 * Finds Azure AD Connect sync servers in Active Directory domains and records them as sync-server
 * entities linked to a tenant and to domains. Discovery looks in each domain for user accounts
 * whose name starts with "MSOL_" and parses a computer name from each account's description. It
 * then looks up matching enabled computer objects across all domains and fetches a live instance
 * of each host through the shell with that domain's credential. MatchSystems maps the live
 * server's connectors to known domain and tenant ids. Results are either created as new server
 * entities or used to bring an existing server's tenant and domain links up to date.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using System.Net;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.AzureSync
{
    public class AzureADConnectDiscovery : IAzureADConnectDiscovery
    {
        private readonly TimeSpan cacheItemTimeout = TimeSpan.FromMinutes(30);
        private const string cacheItemPrefx = "AzureConnectShell";

        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;
        private readonly ICredentialService credentialService;
        private readonly IAzureConnectShell azureSync;


        /// <summary>
        /// Only stores the injected services; no argument is checked here.
        /// </summary>
        public AzureADConnectDiscovery(IAzureConnectShell azureSync, ICacheService cacheService, ICredentialService credentialService, IRequestService requestService, ILog logger)
        {
            this.logger = logger;
            this.azureSync = azureSync;
            this.requestService = requestService;
            this.cacheService = cacheService;
            this.credentialService = credentialService;
        }

        /// <summary>
        /// Registers one server by hand with an explicit account: canonicalises the host name,
        /// fetches the live server, reuses a stored credential where one matches, maps the server
        /// to domains and a tenant, and creates the entity.
        /// </summary>
        public async Task AddServerAsync(string serverName, string account, string password)
        {
            // An empty account is rejected before any network call; the password is not checked
            // here.
            if (account.IsEmpty())
            {
                throw new BadRequestException();
            }

            // The DNS host name replaces the given name so the stored name matches the resolved
            // host; a failed lookup is only logged and the name is used as given.
            try
            {
                var iphostEntity = await Dns.GetHostEntryAsync(serverName);
                serverName = iphostEntity?.HostName ?? serverName;
            }
            catch (Exception exch)
            {
                logger.Warn($"Unable to lookup DNS host name of " + serverName, exch);
            }

            logger.Info($"Validating sync server creation: " + serverName);

            var credential = new passwordCredential()
            {
                name = account,
                password = password,
                type = credentialType.activeDirectory
            };

            // Failures contacting the server are not caught here and reach the caller before
            // anything is stored.
            var liveServer = await azureSync.GetInstanceAsync(serverName, credential.GetNetworkCredential());

            // Stored credentials are filtered by name and by type activeDirectory or undefined;
            // the password is then compared in memory, so a stored credential with the same name
            // but another password is not reused.
            string filter = $"{nameof(directoryObject.name)} eq '{UriHelper.EscapeValue(credential.name)}' and ({nameof(passwordCredential.type)} eq 'activeDirectory' or {nameof(passwordCredential.type)} eq 'undefined')";

            var credentialEntity = (await requestService.SearchAllAsync(GraphPath.Credentials, null,
                        new QueryOption[] { new FilterOption(filter) })).FirstOrDefault(item => item.Get(nameof(passwordCredential.password), string.Empty) == credential.password);

            // With a match, the payload carries the stored credential's id; otherwise the
            // credential is sent without an id.
            if (credentialEntity != null)
            {
                credential.id = credentialEntity.GetId();
            }

            // Domain and tenant lookup errors are not caught here; EnumTenantsAsync logs and
            // rethrows, so a failure aborts the registration.
            var domains = await EnumDomainsAsync();

            var tenants = await EnumTenantsAsync();

            var matches = MatchSystems(liveServer, domains, tenants);

            // No server id is passed, so the created entity gets no preset id.
            await CreateServerEntityAsync(null, liveServer, credential, matches.tenantId, matches.domainIds);
        }

        /// <summary>
        /// Runs per-domain discovery for every known domain and merges the results. The same host
        /// can be reached from more than one domain; DistinctBy keeps only the first result per
        /// Server.Host. For example, if SYNC01 is found while scanning domains d1 and d2, only the
        /// d1 result is kept.
        /// </summary>
        public async Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync()
        {
            logger.Info("Performing AD Connect servers discovery");

            var result = new List<SyncDiscoveryResult>();

            var domains = await EnumDomainsAsync();

            var tenants = await EnumTenantsAsync();

            foreach (var domain in domains)
            {
                var discoveredItems = await DiscoverAsync(domain.GetId(), domains, tenants);
                // A null or empty result from a domain is skipped.
                if (discoveredItems?.Any() ?? false)
                {
                    result.AddRange(discoveredItems);
                }
            }

            return result.DistinctBy(item => item.Server.Host).ToArray();
        }

        /// <summary>
        /// Stores each discovered server. A server whose name equals the discovered host is
        /// updated; any other is created.
        /// </summary>
        public async Task DiscoverAndPersistAsync()
        {
            var discoveredItems = await DiscoverAsync();
            foreach (var discoveredItem in discoveredItems)
            {
                var filter = $"{nameof(azureSyncServer.name)} eq '{UriHelper.EscapeValue(discoveredItem.Server.Host)}'";
                var ss = await requestService.SearchFirstAsync(GraphPath.SyncServers, null, new QueryOption[] { new FilterOption(filter) });
                if (ss == null)
                {
                    // The credential is read from the credential path of the domain where the
                    // computer was found; it may be null, and the server is then created without
                    // one.
                    var credential = await requestService.TryGetAsync<passwordCredential>(
                        GraphPath.Build(GraphPath.Domains, discoveredItem.ServerDomainId, "credential"));
                    // The computer object's id is passed as the server id, so the new entity takes
                    // that id.
                    await CreateServerEntityAsync(discoveredItem.ComputerId, discoveredItem.Server, credential, discoveredItem.TenantId, discoveredItem.DomainIds);
                }
                else
                {
                    // An existing server has its links brought in line: a null tenant unlinks the
                    // current tenant, and null domain ids become an empty list, which removes
                    // every current domain link.
                    await LinkTenantAsync((string)ss.GetId(), discoveredItem.TenantId);
                    await LinkDomainsAsync((string)ss.GetId(), discoveredItem.DomainIds ?? Array.Empty<string>());
                }
            }
        }

        /// <summary>
        /// Builds the server payload from the live server's properties and creates it, then sets
        /// the tenant and domain links.
        /// </summary>
        private async Task CreateServerEntityAsync(string serverId, SyncServer liveServer, passwordCredential credential, string tenantId, IEnumerable<string> domainIds)
        {
            var graphPayload = new GraphObject
            {
                ["computerName"] = liveServer.ComputerName,
                ["name"] = liveServer.Host,
                ["host"] = liveServer.Host,
                ["port"] = liveServer.Port,
                ["version"] = liveServer.Version,
                ["type"] = liveServer.ServerType.ToString(),
                [nameof(azureSyncServer.connectorDomains)] = liveServer.ConnectorDomains.Select(item => item.Convert()).ToArray()
            };

            // Connectors and partitions are set only when the server has connectors. Partitions
            // are the distinct partition names across all connectors, skipping connectors with
            // null Partitions; connectors with partitions [x, y] and [y] give partitions x and y.
            if (liveServer.Connectors.Any())
            {
                graphPayload.Set(nameof(azureSyncServer.connectors), liveServer.Connectors.Select(item => item.Convert()).ToArray());
                graphPayload.Set(nameof(azureSyncServer.partitions), liveServer.Connectors.Where(item => item.Partitions != null).SelectMany(item => item.Partitions.Select(it => it.Name)).Distinct().Select(id => new managedPartition { id = id }).ToArray());
            }

            // Without a server id the entity is created without a preset id.
            if (!string.IsNullOrEmpty(serverId))
            {
                graphPayload.SetId(serverId);
            }

            // A null credential leaves the credential property out of the payload.
            if (credential != null)
            {
                graphPayload[nameof(azureSyncServer.credential)] = credential;
            }

            // The server is created first; the tenant and domain links are then set on it, as for a
            // server that already exists.
            var graph = await requestService.CreateAsync<azureSyncServer>(GraphPath.SyncServers, graphPayload);

            // On creation an empty tenant id is skipped instead of unlinked, because a new server
            // has no tenant link to remove.
            if (!string.IsNullOrEmpty(tenantId))
            {
                await LinkTenantAsync(graph.GetId(), tenantId);
            }

            // Null or empty domain ids are skipped for the same reason.
            if (domainIds != null && domainIds.Any())
            {
                await LinkDomainsAsync(graph.GetId(), domainIds);
            }
        }

        /// <summary>
        /// Discovery for one domain. It returns every reachable server found through that domain's
        /// MSOL accounts, and an empty list for an empty domain id.
        /// </summary>
        private async Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync(string discoveryDomainId, IEnumerable<GraphObject> domains, IEnumerable<GraphObject> tenants)
        {
            var results = new List<SyncDiscoveryResult>();

            if (string.IsNullOrEmpty(discoveryDomainId))
            {
                return results;
            }

            try
            {
                // Matches user objects whose name starts with "MSOL_".
                var filter = $"{"objectCategory"} eq 'user' and startswith({"name"}, '{"MSOL_"}')";

                var msolAccounts = await requestService.SearchPageAsync(
                                        GraphPath.Build(GraphPath.MsAdDomains, discoveryDomainId, "directoryObjects"), null,
                                        new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.OneByOne);

                // Count is read from the value SearchPageAsync returns for this domain.
                logger.Info($"Found {msolAccounts.Count} MSOL user(s). Domain: {discoveryDomainId}");

                foreach (var msolAccount in msolAccounts)
                {
                    // The description is multi-valued; only its first value is parsed.
                    var descriptions = msolAccount.Get<IEnumerable<string>>(nameof(directoryObject.description));

                    if (descriptions == null || !descriptions.Any())
                    {
                        logger.Info($"MSOL account description is empty {msolAccount}");
                        continue;
                    }

                    // Group 2 captures 1 to 15 letters, digits or hyphens that follow " computer "
                    // and come before a space. For "Account created on computer SYNC01 for sync",
                    // group 2 is "SYNC01". The greedy first group makes the last " computer " in
                    // the text the one that counts.
                    var hostNamePattern = @"^(.+ computer )([a-zA-Z0-9-]{1,15})( .+)$";

                    var match = Regex.Matches(descriptions.FirstOrDefault(), hostNamePattern);

                    var groups = match.FirstOrDefault()?.Groups;

                    // A description that does not match leaves no groups, and the account is
                    // skipped.
                    if (groups == null || groups.Count < 3 || groups[2].Value == null)
                    {
                        logger.Info($"Unable to parse description {descriptions}");
                        continue;
                    }

                    // Every domain is searched, starting with the domain being scanned, so a
                    // machine in another domain is still found.
                    var foundMachines = await SearchComputersAsync(discoveryDomainId, groups[2].Value, domains);
                    if (!foundMachines.Any())
                    {
                        logger.Warn("Unable to find computer " + groups[2].Value);
                        continue;
                    }

                    foreach (var foundMachine in foundMachines)
                    {
                        // Each machine is tried on its own, so one unreachable host is logged and
                        // the others are still queried.
                        try
                        {
                            // The credential comes from the domain where the computer was found,
                            // not the domain being scanned; it may be null.
                            var domainCredential = await GetDomainCredenialAsync(foundMachine.DomainId);

                            var liveServer = await azureSync.GetInstanceAsync(foundMachine.HostName, domainCredential);

                            var matches = MatchSystems(liveServer, domains, tenants);

                            var result = new SyncDiscoveryResult()
                            {
                                Server = liveServer,
                                ServerDomainId = foundMachine.DomainId,
                                ComputerId = foundMachine.Id,
                                DomainIds = matches.domainIds,
                                TenantId = matches.tenantId
                            };

                            results.Add(result);

                            logger.Info($"Found AD Connect server '{foundMachine}'");
                        }
                        catch (Exception exch)
                        {
                            logger.Warn($"Unable to connect to {foundMachine}", exch);
                        }
                    }
                }
            }
            catch (Exception exch)
            {
                logger.Warn($"Unable to find AD Connect machines.", exch);
            }

            return results;
        }

        /// <summary>
        /// Links the given tenant to the server, or unlinks the current tenant when tenantId is
        /// null. Errors are only logged, so callers carry on.
        /// </summary>
        private async Task LinkTenantAsync(string syncServerId, string tenantId)
        {
            try
            {
                if (tenantId != null)
                {
                    await requestService.LinkAsync(GraphPath.Build(GraphPath.SyncServers, syncServerId, nameof(azureSyncServer.tenant)),
                        GraphPath.Build(GraphPath.Tenants, tenantId));
                    return;
                }

                await requestService.UnlinkAsync(GraphPath.Build(GraphPath.SyncServers, syncServerId, nameof(azureSyncServer.tenant)), null);
            }
            catch (Exception exch)
            {
                logger.Warn($"Failed to link tenant " + tenantId + " to sync server " + syncServerId, exch);
            }
        }

        /// <summary>
        /// Brings the server's domain links in line with domainIds: missing ones are linked and
        /// extra ones unlinked, with ids compared through IsIdEqual. With current links {d1, d2}
        /// and desired {d2, d3}, d3 is linked and d1 unlinked. Errors are only logged.
        /// </summary>
        private async Task LinkDomainsAsync(string syncServerId, IEnumerable<string> domainIds)
        {
            try
            {
                // The current links are read once, before any changes, and both loops compare
                // against this snapshot.
                var currentDomains = await requestService.SearchAllAsync(new[] { GraphPath.SyncServers, syncServerId, nameof(azureSyncServer.domains) });
                foreach (var domainId in domainIds.Where(id => !currentDomains.Any(item => id.IsIdEqual(item.GetId()))))
                {
                    await requestService.LinkAsync(GraphPath.Build(GraphPath.SyncServers, syncServerId, nameof(azureSyncServer.domains)),
                        GraphPath.Build(GraphPath.Domains, domainId));
                }

                foreach (var currentDomain in currentDomains.Where(item => !domainIds.Any(id => id.IsIdEqual(item.GetId()))))
                {
                    await requestService.UnlinkAsync(GraphPath.Build(GraphPath.SyncServers, syncServerId, nameof(azureSyncServer.domains)),
                        GraphPath.Build(GraphPath.Domains,  currentDomain.GetId()));
                }
            }
            catch (Exception exch)
            {
                logger.Warn($"Failed to change domain links on the sync server " + syncServerId, exch);
            }
        }

        /// <summary>
        /// Returns one DiscoveredHost for every domain that has an enabled computer with this name,
        /// not just the first.
        /// </summary>
        private async Task<IEnumerable<DiscoveredHost>> SearchComputersAsync(string preferredDomainId, string machineName, IEnumerable<GraphObject> domains)
        {
            var machines = new List<DiscoveredHost>();

            // OrderBy on a bool puts false first, so the preferred domain is searched first and
            // the other domains keep their order.
            var sortedDomains = domains.OrderBy(item => item.GetId() != preferredDomainId);

            foreach (var domain in sortedDomains)
            {
                var computer = await SearchDomainComputerAsync(domain.GetId(), machineName);
                // A computer without accountEnabled counts as enabled; only an explicit false
                // skips it.
                if (computer != null && computer.Get("accountEnabled", true))
                {
                    // The host name falls back from dNSHostName to the object name to the searched
                    // machine name.
                    var fqdn = computer.Get<string>("dNSHostName") ?? computer.Get<string>(nameof(directoryObject.name)) ?? machineName;

                    machines.Add(
                            new DiscoveredHost()
                            {
                                DomainId = domain.GetId(),
                                HostName = fqdn,
                                Id = computer.GetId()
                            });
                }
            }

            return machines;
        }

        /// <summary>
        /// Finds the first computer whose cn or dNSHostName equals machineName in one domain; it
        /// returns null when none is found or the search fails.
        /// </summary>
        private async Task<GraphObject> SearchDomainComputerAsync(string domainId, string machineName)
        {
            try
            {
                var filter = $"{"objectCategory"} eq 'computer' and (cn eq '{UriHelper.EscapeValue(machineName)}' or dNSHostName eq '{UriHelper.EscapeValue(machineName)}')";

                var computer = await requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsAdDomains, domainId, "directoryObjects"), null,
                                            new QueryOption[] { new FilterOption(filter) });

                if (computer != null)
                {
                    logger.Info($"Found an AD Connect machine {computer} in the domain {domainId}");
                    return computer;
                }

                logger.Warn("Unable to find an AD Connect machine " + machineName);
            }
            catch (Exception exch)
            {
                logger.Warn($"Unable to find an AD Connect machine " + machineName, exch);
            }

            return null;
        }

        /// <summary>
        /// Looks for a host through "AAD_" accounts in one domain and returns the first resolved
        /// host name, or null when the domain id is empty, nothing matches or the search fails.
        /// </summary>
        private async Task<string> SearchAdConnectLegacyAsync(string domainId)
        {
            if (string.IsNullOrEmpty(domainId))
            {
                return null;
            }

            try
            {
                var filter = $"{"objectCategory"} eq 'user' and startswith({"name"}, '{"AAD_"}')";

                var aadAccounts = await requestService.SearchPageAsync(
                            new[] { GraphPath.MsAdDomains, domainId, "directoryObjects" }, null,
                                        new QueryOption[] { new FilterOption(filter) }, ExecutionFlow.OneByOne);

                logger.Info($"Found {aadAccounts.Count} AAD user(s). Domain: {domainId}");

                foreach (var aadAccount in aadAccounts)
                {
                    var descriptions = aadAccount.Get<IEnumerable<string>>(nameof(directoryObject.description));

                    if (descriptions != null && descriptions.Any())
                    {
                        // Takes the last word of the first description value and trims trailing
                        // periods, so "... on computer SYNC01." gives "SYNC01".
                        var computerName = descriptions.First().Split(' ').Last().Trim('.');
                        if (!string.IsNullOrEmpty(computerName))
                        {
                            // All domains are fetched again for every account checked.
                            var hostName = (await SearchComputersAsync(domainId, computerName, await EnumDomainsAsync())).FirstOrDefault()?.HostName;
                            if (!string.IsNullOrEmpty(hostName))
                            {
                                return hostName;
                            }
                        }
                    }
                }
            }
            catch (Exception exch)
            {
                logger.Warn($"Unable to find an AD Connect machine.", exch);
            }

            return null;
        }

        /// <summary>
        /// Maps the live server's connectors to known ids. AD connectors match domains by connector
        /// name or by partition name. Extensible2 connectors match the tenant whose name is a
        /// case-insensitive prefix of the connector name; connector "tenantA - AAD" matches tenant
        /// "tenantA".
        /// </summary>
        private (IEnumerable<string> domainIds, string tenantId) MatchSystems(SyncServer server, IEnumerable<GraphObject> domains, IEnumerable<GraphObject> tenants)
        {
            string tenantId = null;

            var domainIds = new List<string>();

            foreach (var connector in server.Connectors)
            {
                // Connectors with null Partitions are ignored, even for the tenant match.
                if (connector.Partitions != null)
                {
                    if (connector.Type == "AD")
                    {
                        domainIds.AddRange(domains.Where(domain => 
                                connector.Name.Is(domain.GetName()) || connector.Partitions.Any(p => domain.GetName().Is(p.Name))).Select(domain => domain.GetId()));
                    }
                    else if (connector.Type == "Extensible2")
                    {
                        // Each Extensible2 connector overwrites tenantId, so the last one wins,
                        // even when it matches no tenant and sets null.
                        tenantId = tenants.FirstOrDefault(tenant => connector.Name.StartsWith(tenant.GetName(), StringComparison.OrdinalIgnoreCase))?.GetId();
                    }
                }
            }

            // Domain ids are not made distinct, so two AD connectors matching the same domain add
            // it twice. An empty list is returned as null, which callers treat as "no domains".
            return (domainIds.Any() ? domainIds.ToArray() : null, tenantId);
        }

        /// <summary>
        /// A computer object found during discovery: the domain it was found in, its host name for
        /// connecting, and its object id.
        /// </summary>
        internal class DiscoveredHost
        {
            internal string DomainId { get; set; }
            internal string HostName { get; set; }
            internal string Id { get; set; }
        }

        /// <summary>
        /// Not wrapped in a try, so errors reach the caller.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> EnumDomainsAsync() => await requestService.SearchAllAsync(GraphPath.Domains);

        /// <summary>
        /// Lists tenants. Errors are logged and rethrown, so discovery and manual registration stop
        /// when tenants cannot be read.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> EnumTenantsAsync()
        {
            try
            {
                var tenants = await requestService.SearchAllAsync(GraphPath.MsGraphTenants, null, null, ExecutionFlow.OneByOne);
                logger.Info($"Found {tenants.Count} tenants(s)");
                return tenants;
            }
            catch (Exception exch)
            {
                logger.Warn($"Unable to enum tenants.", exch);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the domain has no stored credential. The null is passed on to
        /// GetInstanceAsync unchanged.
        /// </summary>
        private async Task<NetworkCredential> GetDomainCredenialAsync(string domainId)
        {
            var credential = await credentialService.GetDomainCredentialAsync(domainId);
            return credential?.Credential?.GetNetworkCredential();
        }
    }
}
