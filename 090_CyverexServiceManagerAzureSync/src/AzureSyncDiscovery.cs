/*
 * Finds directory sync servers by searching each AD domain for accounts whose name starts with
 * MSOL_, reading a computer name from their description, locating that computer in the domains and
 * connecting to it through IAzureSync, then matching its connectors to the known domains and
 * tenants. DiscoverAndPersistAsync stores each discovered machine as a sync server object and
 * links it to its domain's credential, a tenant and domains. UpdateServerAsync refreshes the
 * connectors and links of one stored server. Both set links through LinkTenantAsync and
 * LinkDomainsAsync, which make the stored links equal the matched set by adding missing ones and
 * removing extras. Most lookups log failures and return empty or null, but tenant enumeration
 * rethrows, so a failed tenant query stops either call before any link is changed.
 */
using Cyverex.ServiceManager.AzureSync.Contracts;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.AzureSync
{
    public class AzureSyncDiscovery : IAzureSyncDiscovery
    {
        private const string cacheItemPrefx = "AzureSync";

        private readonly TimeSpan cacheItemTimeout = TimeSpan.FromMinutes(30);

        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ICacheService cacheService;
        private readonly ICredentialService credentialService;

        private readonly IAzureSync azureSync;

        public AzureSyncDiscovery(IAzureSync azureSync,
            ICacheService cacheService,
            ICredentialService credentialService,
            IRequestService requestService,
            ILog logger)
        {
            this.logger = logger;
            this.azureSync = azureSync;
            this.requestService = requestService;
            this.cacheService = cacheService;
            this.credentialService = credentialService;
        }

        /// <summary>
        /// Domains and tenants are enumerated once and shared by every per-domain search. A failure
        /// listing tenants propagates from here, while a failure listing domains just yields no
        /// results. The same machine can be reached through MSOL accounts in several domains, so
        /// results are reduced to the first entry per Server.Host.
        /// </summary>
        public async Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync()
        {
            List<SyncDiscoveryResult> result = new();
            IEnumerable<GraphObject> domains = await EnumDomainsAsync();
            IEnumerable<GraphObject> tenants = await EnumTenantsAsync();

            foreach (GraphObject domain in domains)
            {
                IEnumerable<SyncDiscoveryResult> results = await DiscoverAsync(domain.GetId(), domains, tenants);
                if (results != null && results.Any())
                {
                    result.AddRange(results);
                }
            }
            return result
                .DistinctBy(item => item.Server.Host)
                .ToArray();
        }

        public async Task DiscoverAndPersistAsync()
        {
            // A server is matched to a stored object by name only, so an existing object is reused
            // as found and only its links are refreshed here, not its other fields.
            IEnumerable<SyncDiscoveryResult> result = await DiscoverAsync();
            foreach (SyncDiscoveryResult syncDiscoveryResult in result)
            {
                GraphObject syncServer = await requestService.SearchFirstAsync(GraphPath.SyncServers, options: new QueryOption[]
                {
                    new FilterOption($"name eq '{syncDiscoveryResult.Server.Host.EscapeValue()}'")
                });
                if (syncServer == null)
                {
                    // we create a new server
                    syncServer = await requestService.CreateAsync(GraphPath.SyncServers, syncDiscoveryResult.Convert());
                }

                // The credential is read from the domain where the computer account was found, not
                // from the domains the server synchronizes. The link is only added when that
                // domain has one; an existing link is left alone otherwise.
                GraphObject credential = await requestService.TryGetAsync(new string[]
                {
                    GraphPath.Domains,
                    syncDiscoveryResult.ServerDomainId,
                    "credential"
                });
                if (credential != null)
                {
                    await requestService.LinkAsync(new string[]
                    {
                        GraphPath.SyncServers,
                        syncServer.GetId(),
                        "credential"
                    },
                     new string[]
                    {
                        credential.GetObjectPath()
                    });
                }

                await LinkTenantAsync(syncServer.GetId(), syncDiscoveryResult.TenantId);
                // Null DomainIds (no AD connector matched) becomes an empty list, which removes
                // every domain link the server already had.
                await LinkDomainsAsync(syncServer.GetId(), syncDiscoveryResult.DomainIds ?? Array.Empty<string>());
            }
        }

        public async Task UpdateServerAsync(string serverId)
        {
            // Only name and credential are requested; the name is used as the host to connect to.
            GraphObject sync = await requestService.GetAsync(new string[]
                {
                    GraphPath.SyncServers,
                    serverId
                }, new string[] { 
                    "name", "credential" 
                });

            // With no stored credential this passes null, leaving GetInstanceAsync to connect
            // without explicit credentials.
            NetworkCredential credential = sync.Get<passwordCredential>("credential", null)?.GetNetworkCredential();
            SyncServer machine = await azureSync.GetInstanceAsync(sync.GetName(), credential);

            GraphObject toUpdate = new();
            // If no instance is returned, connectors are written as null, and below the tenant is
            // unlinked and all domain links are removed, because the matched pair is (null, null).
            toUpdate.Set("connectors", 
                machine?.Connectors.Select(item => item.Convert()).ToArray());
            await requestService.UpdateAsync(new string[]
                {
                    GraphPath.SyncServers,
                    serverId
                }, toUpdate, true);
            
            // update links to tenants and domains
            SyncServer server = machine;
            IEnumerable<GraphObject> domains = await EnumDomainsAsync();
            IEnumerable<GraphObject> tenants =  await EnumTenantsAsync();

            var matched = server != null ? MatchSystems(server, domains, tenants) : (null, null);

            await LinkTenantAsync(sync.GetId(), matched.tenantId);
            await LinkDomainsAsync(sync.GetId(), matched.domainIds ?? Array.Empty<string>());
        }

        #region private
        /// <summary>
        /// Computer account located for a parsed machine name: the domain it was found in, the host
        /// name to connect to and the directory object id.
        /// </summary>
        internal class DiscoveredHost
        {
            internal string DomainId { get; set; }
            internal string HostName { get; set; }
            internal string Id { get; set; }
        }

        /// <summary>
        /// Returns an empty list for a null or empty domain id. Errors for a single machine are
        /// logged and the next machine is tried; an error anywhere else ends the search but still
        /// returns the results gathered up to that point.
        /// </summary>
        private async Task<IEnumerable<SyncDiscoveryResult>> DiscoverAsync(
            string discoveryDomainId,
            IEnumerable<GraphObject> domains,
            IEnumerable<GraphObject> tenants)
        {
            List<SyncDiscoveryResult> results = new();
            if (string.IsNullOrEmpty(discoveryDomainId))
            {
                return results;
            }
            try
            {
                string filter = "objectCategory eq 'user' and startswith(name, 'MSOL_')";
                // Failover is passed here as it is for the domain and tenant listings, while the
                // single-computer lookup uses SequentialCompleted.
                List<GraphObject> users = await requestService.SearchPageAsync(
                    new string[]
                    {
                        GraphPath.MsAdDomains,
                        discoveryDomainId,
                        "directoryObjects"
                    },
                    null,
                    new QueryOption[]
                    {
                        new FilterOption(filter)
                    },
                    ExecutionFlow.Failover);
                logger.Info($"Found {users.Count} MSOL user(s). Domain: {discoveryDomainId}");
                foreach (GraphObject user in users)
                {
                    // Only the first description value is parsed; others are ignored.
                    IEnumerable<string> jobs = user.Get<IEnumerable<string>>("description");
                    if (jobs == null || !jobs.Any())
                    {
                        logger.Info($"MSOL account description is empty {user}");
                        continue;
                    }

                    // Takes the 1 to 15 letters, digits or hyphens that follow " computer " and
                    // precede another space. For "Account created on computer SRV-01 for sync"
                    // group 2 is "SRV-01". A value at the very end of the text, with no following
                    // space, does not match and the account is skipped.
                    string fullMachineNameRegSafe = @"^(.+ computer )([a-zA-Z0-9-]{1,15})( .+)$";
                    GroupCollection groups = Regex.Matches(jobs.FirstOrDefault(), fullMachineNameRegSafe).FirstOrDefault()?.Groups;
                    if (groups == null || groups.Count < 3 || groups[2].Value == null)
                    {
                        logger.Info($"Unable to parse description {jobs}");
                        continue;
                    }

                    // Every domain is searched, with the account's own domain first, so one name
                    // can yield hosts in several domains, and each is tried.
                    IEnumerable<DiscoveredHost> foundMachines = await SearchComputersAsync(discoveryDomainId, groups[2].Value, domains);
                    if (!foundMachines.Any())
                    {
                        logger.Warn("Unable to find computer " + groups[2].Value);
                        continue;
                    }

                    foreach (DiscoveredHost foundMachine in foundMachines)
                    {
                        try
                        {
                            // Credentials come from the domain the computer was found in, which
                            // may differ from the domain holding the MSOL account.
                            NetworkCredential credential = await GetDomainCredenialAsync(foundMachine.DomainId);
                            SyncServer instance = await azureSync.GetInstanceAsync(foundMachine.HostName, credential);
                            
                            var matched = MatchSystems(instance, domains, tenants);

                            SyncDiscoveryResult result = new()
                            {
                                Server = instance,
                                ServerDomainId = foundMachine.DomainId,
                                ComputerId = foundMachine.Id,
                                DomainIds = matched.domainIds,
                                TenantId = matched.tenantId
                            };
                            results.Add(result);
                            logger.Info($"Found AD Connect server '{foundMachine}'");
                        }
                        catch (Exception ex)
                        {
                            // we should continue to try to connect to another machine
                            logger.Warn($"Unable to connect to {foundMachine}", ex);
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to find AD Connect machines.", ex);
            }
            return results;
        }

        /// <summary>
        /// A null tenantId removes the current tenant link instead of setting one. Failures are
        /// logged and swallowed, so callers carry on with the domain links.
        /// </summary>
        private async Task LinkTenantAsync(string syncServerId, string tenantId)
        {
            try
            {
                if (tenantId != null)
                {
                    await requestService.LinkAsync(new string[]
                                    {
                        GraphPath.SyncServers,
                        syncServerId,
                        "tenant"
                                    },
                                    new string[]
                                    {
                        GraphPath.Tenants,
                        tenantId
                                    });
                } else
                {
                    await requestService.UnlinkAsync(new string[]
                                    {
                        GraphPath.SyncServers,
                        syncServerId,
                        "tenant"
                                    });
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to link tenant {tenantId} to sync server {syncServerId}", ex);
            }
        }

        /// <summary>
        /// Links ids in domainIds that are not yet linked and unlinks current domains whose id is
        /// absent from domainIds, both compared with IsIdEqual. For current {A, B} and domainIds
        /// {B, C}: C is linked, A is unlinked, B is untouched. An empty domainIds removes every
        /// link. Any failure stops the remaining changes and is only logged.
        /// </summary>
        private async Task LinkDomainsAsync(string syncServerId, IEnumerable<string> domainIds)
        {
            try
            {
                List<GraphObject> currentDomains = await requestService.SearchAllAsync(new string[]
                   {
                        GraphPath.SyncServers,
                        syncServerId,
                        "domains"
                   });
                foreach (string id in domainIds.Where(id => !currentDomains.Any(item => id.IsIdEqual(item.GetId()))))
                {
                    await requestService.LinkAsync(new string[]
                    {
                        GraphPath.SyncServers,
                        syncServerId,
                        "domains"
                    },
                    new string[]
                    {
                        GraphPath.Domains,
                        id
                    });
                }

                foreach (GraphObject currentDomainId in currentDomains.Where(item => !domainIds.Any(id => id.IsIdEqual(item.GetId()))))
                {
                    await requestService.UnlinkAsync(new string[]
                    {
                        GraphPath.SyncServers,
                        syncServerId,
                        "domains"
                    },
                    new string[]
                    {
                        GraphPath.Domains,
                        currentDomainId.GetId()
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to change domain links on the sync server {syncServerId}", ex);
            }
        }

        /// <summary>
        /// OrderBy on a bool puts false first, so the preferred domain, whose key is false, is
        /// searched before the rest, which keep their order. A missing accountEnabled counts as
        /// enabled; disabled accounts are skipped.
        /// </summary>
        private async Task<IEnumerable<DiscoveredHost>> SearchComputersAsync(string preferredDomainId, string machineName, IEnumerable<GraphObject> domains)
        {
            List<DiscoveredHost> machines = new();
            foreach (GraphObject domain in domains.OrderBy(item => item.GetId() != preferredDomainId))
            {
                GraphObject computer = await SearchDomainComputerAsync(domain.GetId(), machineName);
                if (computer != null && computer.Get<bool>("accountEnabled", true))
                {
                    // Prefers the DNS host name for connecting, then the account name, then the
                    // parsed name itself.
                    string hostName = computer.Get<string>("dNSHostName")
                            ?? computer.Get<string>("name")
                            ?? machineName;
                    machines.Add(new DiscoveredHost
                    {
                        DomainId = domain.GetId(),
                        HostName = hostName,
                        Id = computer.GetId()
                    });
                }
            }
            return machines;
        }

        private async Task<GraphObject> SearchDomainComputerAsync(string domainId, string machineName)
        {
            try
            {
                // Matches the parsed name against either the common name or the DNS host name,
                // with the value escaped for the filter text.
                string filter = $"objectCategory eq 'computer' and (cn eq '{machineName.EscapeValue()}' or dNSHostName eq '{machineName.EscapeValue()}')";
                GraphObject machine = await requestService.SearchFirstAsync(
                    new string[]
                    {
                        GraphPath.MsAdDomains,
                        domainId,
                        "directoryObjects"
                    },
                    null,
                    new QueryOption[]
                    {
                        new FilterOption(filter)
                    },
                    ExecutionFlow.SequentialCompleted);
                if (machine != null)
                {
                    logger.Info($"Found an AD Connect machine {machine} in the domain {domainId}");
                    return machine;
                }
                // Not finding the machine in a domain is logged on each domain searched, since
                // SearchComputersAsync asks every domain.
                logger.Warn("Unable to find an AD Connect machine " + machineName);
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to find an AD Connect machine " + machineName, ex);
            }
            return null;
        }

        /// <summary>
        /// Looks for accounts named AAD_ and treats the last space-separated word of the first
        /// description, with trailing periods removed, as the computer name: "... on machine
        /// SRV01." gives "SRV01". Returns the first host name found, or null when the domain id is
        /// empty, nothing matches or the search fails.
        /// </summary>
        private async Task<string> SearchAdConnectLegacyAsync(string domainId)
        {
            if (string.IsNullOrEmpty(domainId))
            {
                return null;
            }
            try
            {
                string filter = "objectCategory eq 'user' and startswith(name, 'AAD_')";
                List<GraphObject> users = await requestService.SearchPageAsync(
                    new string[]
                    {
                        GraphPath.MsAdDomains,
                        domainId,
                        "directoryObjects"
                    },
                    null,
                    new QueryOption[]
                    {
                        new FilterOption(filter)
                    },
                    ExecutionFlow.Failover);
                logger.Info($"Found {users.Count} AAD user(s). Domain: {domainId}");
                foreach (GraphObject user in users)
                {
                    IEnumerable<string> jobs = user.Get<IEnumerable<string>>("description");
                    if (jobs == null || !jobs.Any())
                    {
                        continue;
                    }

                    string computerName = jobs.First().Split(' ').Last().Trim('.');
                    if (string.IsNullOrEmpty(computerName))
                    {
                        continue;
                    }

                    // Domains are listed again for each account examined rather than passed in.
                    string hostName = (await SearchComputersAsync(domainId, computerName, await EnumDomainsAsync()))
                        .FirstOrDefault()?.HostName;
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        return hostName;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to find an AD Connect machine.", ex);
            }
            return null;
        }

        /// <summary>
        /// Connectors with null Partitions are skipped whatever their type. An "AD" connector adds
        /// every domain whose name equals the connector name or any partition name, ignoring case.
        /// An "Extensible2" connector picks the first tenant whose name starts the connector name:
        /// tenant "contoso.onmicrosoft.com" matches connector "contoso.onmicrosoft.com - AAD". Each
        /// such connector overwrites tenantId, so the last one decides, even if it matches nothing.
        /// </summary>
        private (IEnumerable<string> domainIds, string tenantId) MatchSystems(
            SyncServer server, IEnumerable<GraphObject> domains, IEnumerable<GraphObject> tenants) {
            string tenantId = null;
            List<string> domainIds = new();
            foreach (SyncConnector connector in server.Connectors)
            {
                if (connector.Partitions == null)
                {
                    continue;
                }
                if (connector.Type == "AD")
                {
                    // A domain matched by several AD connectors is added once per connector, so
                    // the list can hold duplicates.
                    domainIds.AddRange(domains.Where(domain => connector.Name.Equals(domain.GetName(),
                                        StringComparison.OrdinalIgnoreCase)
                    || connector.Partitions.Any(p => domain.GetName().Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
                        .Select(domain => domain.GetId()));
                }
                else if (connector.Type == "Extensible2")
                {
                    tenantId = tenants.FirstOrDefault(tenant => connector.Name.StartsWith(tenant.GetName(),
                                    StringComparison.OrdinalIgnoreCase))?.GetId();
                }
            }
            // An empty match is returned as null rather than an empty array; callers replace it
            // with an empty list before linking.
            return (domainIds.Any() ? domainIds.ToArray() : null, tenantId);
        }

        /// <summary>
        /// On failure an empty list is returned, so discovery finds nothing and matching finds no
        /// domains.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> EnumDomainsAsync()
        {
            try
            {
                List<GraphObject> domains = await requestService.SearchAllAsync(GraphPath.MsAdDomains, null, null, ExecutionFlow.Failover);
                logger.Info($"Found {domains.Count} domains(s)");
                return domains;
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to enum AD domains.", ex);
            }
            return Array.Empty<GraphObject>();
        }

        private async Task<IEnumerable<GraphObject>> EnumTenantsAsync()
        {
            try
            {
                // A failure is rethrown rather than yielding no tenants, so no server gets its
                // tenant link removed.
                List<GraphObject> tenants = await requestService.SearchAllAsync(GraphPath.MsGraphTenants, null, null, ExecutionFlow.Failover);
                logger.Info($"Found {tenants.Count} tenants(s)");
                return tenants;
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to enum tenants.", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the domain has no stored credentials, and the connection is then
        /// attempted with a null credential.
        /// </summary>
        private async Task<NetworkCredential> GetDomainCredenialAsync(string domainId)
        {
            DomainCredentials partition = await credentialService.GetDomainCredentialAsync(domainId);
            if (partition == null || partition.Credential == null)
            {
                return null;
            }
            return partition.Credential.GetNetworkCredential();
        }
        #endregion
    }
}
