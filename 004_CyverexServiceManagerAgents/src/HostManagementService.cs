/*
 * Keeps stored managed-host records in step with what remote hosts report about themselves. Host
 * details are read by connecting to a host and running the "Get-HostDetails" command; the
 * connection is disposed when the calling method returns. Discovery tries several steps in turn:
 * lookup by stored id, then a name-or-IP filter, then, if credentials can be resolved from the
 * host's domain or forest, a live read of the host's system id followed by searches by that id and
 * by reported IP. Recovery sites are attached either from a stored site id or by comparing the
 * VM's subscription, resource group, VM id and name with each site's deployed machines. Create,
 * patch and delete calls all go through the request service.
 */
#nullable enable

using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Agents
{
    /// <summary>
    /// Holds no state besides its three injected dependencies, so each call works only from its
    /// arguments and what the request service and remote host return.
    /// </summary>
    internal sealed class HostManagementService : IHostManagementService
    {
        private readonly ILog logger;
        private readonly IHostConnectionService connectionService;
        private readonly IRequestService requestService;

        public HostManagementService(ILog logger, IHostConnectionService connectionService,
                                     IRequestService requestService)
        {
            this.logger = logger;
            this.connectionService = connectionService;
            this.requestService = requestService;
        }

        /// <summary>
        /// The remote connection lives until this method returns, which is after the synchronous
        /// GetHostInfo has finished reading from it.
        /// </summary>
        public async Task<ManagedHostInfo?> GetHostInfoAsync(managedHost host)
        {
            using var remoteHost = await connectionService.ConnectHostAsync(host);

            return GetHostInfo(remoteHost.Invoke);
        }

        /// <summary>
        /// Same as the overload above, but connects with an explicit account and password instead
        /// of a stored host record.
        /// </summary>
        public async Task<ManagedHostInfo?> GetHostInfoAsync(string hostName, string account, string password)
        {
            using var remoteHost = await connectionService.ConnectHostAsync(hostName, account, password);

            return GetHostInfo(remoteHost.Invoke);
        }

        /// <summary>
        /// Returns an existing match when discovery finds one; otherwise creates a new entry. Any
        /// exception thrown during discovery is logged and treated as "no match", so a failed
        /// lookup still ends in a create.
        /// </summary>
        public async Task<managedHost?> CreateManagedHostAsync(managedHost host)
        {
            managedHost? discoveredHost = null;

            try
            {
                discoveredHost = await MatchHostAsync(host);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to discover host {host.name}", ex);
            }

            // discoveredHost becomes the same object as host, so the site id and credentials set
            // here are written onto the caller's object and sent in the create request.
            if (discoveredHost is null)
            {
                var site = await GetHostSiteAsync(host);

                if (site is not null)
                {
                    host.recoverySiteId = site.id;
                }

                discoveredHost = host;

                if (discoveredHost.credentials is null)
                {
                    // Credentials are only looked up when the caller supplied none; a lookup that
                    // finds nothing leaves them null and the host is still created.
                    discoveredHost.credentials = await GetCredentialsAsync(host.domain, host.forest);
                }

                // Create host entry if it doesn't exist
                discoveredHost = await requestService.CreateAsync<managedHost>(GraphPath.ManagedHosts, host);
            }

            return discoveredHost;
        }

        /// <summary>
        /// Does nothing when agentInfo, its HostInfo, or the stored host is missing.
        /// </summary>
        public async Task UpdateHostAsync(string hostId, AgentInfo? agentInfo)
        {
            if (agentInfo?.HostInfo is not null)
            {
                var existingHost = await requestService
                    .TryGetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId));

                if (existingHost is null)
                {
                    return;
                }

                logger.Info($"Updating host {hostId} " +
                            $"Name: {agentInfo.HostInfo.Name} " +
                            $"IP: {string.Join(", ", agentInfo.HostInfo.IpAddresses ?? Array.Empty<string>())} " +
                            $"Domain: {agentInfo.HostInfo.Domain} " +
                            $"VM: {agentInfo.HostInfo.VmInfo?.vmId}");

                // The patch takes each reported field as it stands, with no checks for empty
                // values, unlike the patch built in the other UpdateHostAsync overload.
                var hostPatch = new managedHost
                {
                    domain = agentInfo.HostInfo.Domain,
                    forest = agentInfo.HostInfo.Forest,
                    ipAddresses = agentInfo.HostInfo.IpAddresses,
                    osVersion = agentInfo.HostInfo?.OsVersion,
                    vmInfo = agentInfo.HostInfo.VmInfo,
                    name = agentInfo.HostInfo.Name
                };

                // A site is only looked up when none is stored, so an existing recovery site is
                // never replaced here.
                if (existingHost.recoverySiteId is null)
                {
                    var site = await GetHostSiteAsync(existingHost);

                    if (site is not null)
                    {
                        hostPatch.recoverySiteId = site.id;
                    }
                }

                await requestService.UpdateAsync(GraphPath.Build(GraphPath.ManagedHosts, hostId), hostPatch);
            }
        }

        /// <summary>
        /// Reads live details from the host and patches the stored record with them. Returns null
        /// without patching when the host reports no name.
        /// </summary>
        public async Task<ManagedHostInfo?> UpdateHostAsync(managedHost host)
        {
            var hostInfo = await GetHostInfoAsync(host);

            if (hostInfo is null)
            {
                return null;
            }

            // The returned info always carries the stored id. When the host's own system id is
            // missing or different, a warning is logged and the id is overwritten, but only in the
            // returned object.
            if (hostInfo.SystemId is null || !hostInfo.SystemId.IsIdEqual(host.id))
            {
                logger.Warn($"Host '{host.name}' has non-default Id {host.id} System Id:{hostInfo.SystemId}");

                hostInfo.SystemId = host.id;
            }

            // Only non-empty names, domains and forests and non-null IP and OS values go into the
            // patch, so missing values never clear stored ones.
            var patch = new managedHost();

            if (!string.IsNullOrEmpty(hostInfo.Name))
            {
                patch.name = hostInfo.Name;
            }

            if (!string.IsNullOrEmpty(hostInfo.Domain))
            {
                patch.domain = hostInfo.Domain;
            }

            if (!string.IsNullOrEmpty(hostInfo.Forest))
            {
                patch.forest = hostInfo.Forest;
            }

            if (hostInfo.IpAddresses is not null)
            {
                patch.ipAddresses = hostInfo.IpAddresses;
            }

            if (hostInfo.OsVersion is not null)
            {
                patch.osVersion = hostInfo.OsVersion;
            }

            // IsEmpty skips the request when the host reported nothing usable.
            if (!patch.IsEmpty())
            {
                try
                {
                    await requestService.UpdateAsync(host?.objectPath!, patch);
                }
                catch (ConflictException)
                {
                    if (patch.name is not null)
                    {
                        // If there is a conflict try to remove name property from patch
                        patch.Remove(nameof(patch.name));

                        await requestService.UpdateAsync(host?.objectPath!, patch);
                    }
                }
            }

            return hostInfo;
        }

        /// <summary>
        /// Finds local file storages whose hostId is this host's id. If any exist and removeBackups
        /// is false, it throws before deleting anything. Otherwise each storage is removed with
        /// TryDeleteAsync, and then the host itself with DeleteAsync.
        /// </summary>
        public async Task DeleteHostAsync(managedHost host, bool removeBackups)
        {
            var opts = new FilterOption($"{nameof(localFileStorage.hostId)} eq '{host.id}'");
            var storages = await requestService.SearchAllAsync<localFileStorage>(GraphPath.Storages, null, new[] { opts });

            // There should be only one local storage for a host
            if (storages is not null && storages.Any())
            {
                if (!removeBackups)
                {
                    // Cancel deleting a host if there are any storages with backups
                    throw new BadRequestException(string.Format(
                        Resources.Errors.Agents_HostLocalStorageExists, host.name, storages.First().name));
                }

                foreach (var storage in storages)
                {
                    logger.Info($"Deleting local storage {storage.name}");

                    await requestService.TryDeleteAsync(storage?.objectPath!);
                }
            }

            await requestService.DeleteAsync(host?.objectPath!);
        }

        /// <summary>
        /// Discovery with site filtering turned on. When several hosts match, ordering by the
        /// boolean puts false first, so a host whose agentStatus is not none wins over one whose
        /// status is none. OrderBy is stable, so ties keep search order: for [none, other] the
        /// second host is returned.
        /// </summary>
        public async Task<managedHost?> MatchHostAsync(managedHost host)
        {
            EnsureArg.IsNotNullOrEmpty(host.name);

            var resultHosts = await FindHostsAsync(host, true);

            if (resultHosts.Count() > 1)
            {
                logger.Warn($"Found {resultHosts.Count()} hosts. Name:{host.name}");

                return resultHosts.OrderBy(h => h.agentStatus == agentCompoundStatus.none).FirstOrDefault();
            }

            return resultHosts.FirstOrDefault();
        }

        /// <summary>
        /// Discovery without site filtering. It works on a temporary host built from the name and
        /// optional credential.
        /// </summary>
        public Task<IEnumerable<managedHost>> FindHostsAsync(string name, passwordCredential? credential)
        {
            var host = new managedHost
            {
                name = name,
                credentials = credential
            };

            return FindHostsAsync(host, false);
        }

        /// <summary>
        /// Stops at the first step that yields results. Unlike CreateManagedHostAsync, it lets
        /// exceptions from connecting to or reading the host reach the caller.
        /// </summary>
        private async Task<IEnumerable<managedHost>> FindHostsAsync(managedHost host, bool filterSites)
        {
            EnsureArg.IsNotNullOrEmpty(host.name);

            var resultHosts = await MatchHostsAsync(host, filterSites);

            if (resultHosts.Any())
            {
                return resultHosts;
            }

            // Resolved credentials are stored on the passed host, so a caller's object can come
            // back with credentials filled in even when nothing matched.
            host.credentials ??= await GetCredentialsAsync(host.domain, host.forest);

            if (host.credentials is null)
            {
                // Do nothing, there is no way to fetch host info without credentials
                return Enumerable.Empty<managedHost>();
            }

            var info = await GetHostInfoAsync(host);

            if (info is null)
            {
                return Enumerable.Empty<managedHost>();
            }

            // Expanding credentials makes returned hosts carry their credential objects, as in
            // MatchHostsAsync.
            var credOpts = new ExpandOption(nameof(managedHost.credentials));

            // Now find host that matches a fetch host ID
            var opts = new FilterOption($"id eq '{info.SystemId}'");
            resultHosts = await requestService.SearchAllAsync<managedHost>(
                GraphPath.ManagedHosts, null, new QueryOption[] { opts, credOpts });

            if (resultHosts.Any())
            {
                // If there is an agent with same ID return it
                return resultHosts;
            }

            // The filter ORs one clause per reported IP. For two IPs it reads
            // "((ipAddresses/any(x:x eq 'a')) or (ipAddresses/any(x:x eq 'b'))) and recoverySiteId
            // eq null".
            if (info.IpAddresses?.Any() ?? false)
            {
                // As a last resort try to find by IP a host which does not have a recovery site
                opts = new FilterOption(
                    $"({string.Join(" or ", info.IpAddresses.Select(ip => $"({nameof(managedHost.ipAddresses)}/any(x:x eq '{ip}'))"))}) " +
                    $"and {nameof(managedHost.recoverySiteId)} eq null");

                return await requestService.SearchAllAsync<managedHost>(
                    GraphPath.ManagedHosts, null, new QueryOption[] { opts, credOpts });
            }

            return Enumerable.Empty<managedHost>();
        }

        /// <summary>
        /// A stored recoverySiteId takes priority and is fetched directly, which may return null if
        /// that site is gone. With no stored id, a VM subscription id is needed to search at all.
        /// </summary>
        private async Task<cloudRecoverySite?> GetHostSiteAsync(managedHost? host)
        {
            if (host?.recoverySiteId is not null)
            {
                return await requestService.TryGetAsync<cloudRecoverySite>(
                    GraphPath.Build(GraphPath.RecoverySites, host?.recoverySiteId));
            }

            if (host?.vmInfo?.subscriptionId is null)
            {
                return null;
            }

            var expand = new ExpandOption(nameof(cloudRecoverySite.subscription));
            // Loads all sites with their subscriptions expanded, then filters in memory. A site is
            // kept only if it has deployed machines, matches the subscription id, and matches the
            // resource group ignoring case.
            var resultSites = (await requestService.SearchAllAsync<cloudRecoverySite>(GraphPath.RecoverySites, null, new[] { expand }))
                .Where(s => (s.deployedMachines?.Any() ?? false) &&
                            host.vmInfo.subscriptionId.IsIdEqual(s.subscription?.subscriptionId) &&
                            string.Equals(host.vmInfo.resourceGroup, s.resourceGroup, StringComparison.OrdinalIgnoreCase))
                .ToList();

            cloudRecoverySite? resultSite = null;

            // Narrowing only happens when there are several candidates: first by VM id among
            // deployed machines, then by VM name ignoring case.
            if (resultSites.Count > 1 && host.vmInfo is not null)
            {
                if (!string.IsNullOrEmpty(host.vmInfo.vmId))
                {
                    resultSite = resultSites.FirstOrDefault(
                        h => h.deployedMachines!.Any(m => m.vmId.IsIdEqual(host.vmInfo?.vmId)));
                }

                if (resultSite is null && !string.IsNullOrEmpty(host.vmInfo.name))
                {
                    resultSite = resultSites.FirstOrDefault(
                        h => h.deployedMachines!.Any(m => string.Equals(m.name, host.vmInfo.name, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // If narrowing finds nothing, the first candidate is used. With no candidates the
            // result is null.
            return resultSite ?? resultSites.FirstOrDefault();
        }

        /// <summary>
        /// An id lookup comes first and wins outright. It uses ExecutionFlow.Internal and expands
        /// credentials.
        /// </summary>
        private async Task<IEnumerable<managedHost>> MatchHostsAsync(managedHost host, bool filterSites)
        {
            var credOpts = new ExpandOption(nameof(managedHost.credentials));
            managedHost? existingHost = null;

            // Search by ID
            if (!string.IsNullOrEmpty(host.id))
            {
                // An id that finds nothing falls through to the name search rather than returning
                // empty.
                existingHost = await requestService.TryGetAsync<managedHost>(
                    GraphPath.Build(GraphPath.ManagedHosts, host.id), null, new[] { credOpts }, ExecutionFlow.Internal);
            }

            if (existingHost is not null)
            {
                return new[] { existingHost };
            }

            var filterHosts = string.Empty;

            // With site filtering, a known VM id narrows matches to that VM. Without one, only
            // hosts with no recovery site are considered, so hosts already tied to a site are not
            // picked up by name alone.
            if (filterSites)
            {
                if (!string.IsNullOrEmpty(host.vmInfo?.vmId))
                {
                    filterHosts = $" and {nameof(host.vmInfo)}/{nameof(host.vmInfo.vmId)} eq '{UriHelper.EscapeValue(host.vmInfo!.vmId!)}'";
                }
                else
                {
                    // Consider only hosts without a recovery site
                    filterHosts = $" and {nameof(host.recoverySiteId)} eq null";
                }
            }

            // Search by name and IP
            var opts = new FilterOption($"({nameof(host.name)} eq '{UriHelper.EscapeValue(host.name!)}' or " +
                                        $"{nameof(host.ipAddresses)}/any(x:x eq '{UriHelper.EscapeValue(host.name!)}'))" +
                                        filterHosts);


            return await requestService.SearchAllAsync<managedHost>(
                GraphPath.ManagedHosts, null, new QueryOption[] { opts, credOpts });
        }

        /// <summary>
        /// Only the first returned object is read. It returns null when nothing comes back or the
        /// Name value is empty, which callers treat as "host not found".
        /// </summary>
        private ManagedHostInfo? GetHostInfo(IRemoteInvoke remoteInvoke)
        {
            var shellObjects = remoteInvoke.Execute("Get-HostDetails");

            var host = shellObjects.FirstOrDefault();
            var name = host?.GetValue<string>("Name");

            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var info = new ManagedHostInfo
            {
                Name = name,
                Domain = host?.GetValue<string>("Domain"),
                Forest = host?.GetValue<string>("Forest"),
                SystemId = host?.GetValue<string>("HostId"),
            };

            // The IP value may come back as a single string or as a collection. Any other shape
            // leaves IpAddresses null, which UpdateHostAsync then leaves out of its patch.
            var ips = host?.GetValue("IpAddresses");

            if (ips is string ip)
            {
                // Single IP
                info.IpAddresses = new[] { ip };
            }
            else if (ips is IEnumerable<string> ipAddresses)
            {
                // Multiple IPs
                info.IpAddresses = ipAddresses?.ToArray();
            }

            return info;
        }

        /// <summary>
        /// Wraps GetHostInfoAsync so that any failure is logged as a warning and turned into a null
        /// result.
        /// </summary>
        private async Task<ManagedHostInfo?> TryGetHostInfoAsync(managedHost host)
        {
            try
            {
                return await GetHostInfoAsync(host);
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to get host '{host?.name}' info", ex);
            }

            return null;
        }

        /// <summary>
        /// Domain credentials take priority over forest credentials. Each missing match logs a
        /// warning. It returns null when both names are empty or neither search finds credentials.
        /// </summary>
        private async Task<passwordCredential?> GetCredentialsAsync(string? domainName, string? forestName)
        {
            if (!string.IsNullOrEmpty(domainName))
            {
                var credentials = await GetDomainCredentialsAsync($"name eq '{UriHelper.EscapeValue(domainName)}'");

                if (credentials is not null)
                {
                    return credentials;
                }

                logger.Warn($"Credentials for domain {domainName} was not found");
            }

            if (!string.IsNullOrEmpty(forestName))
            {
                var credentials = await GetDomainCredentialsAsync($"forestName eq '{UriHelper.EscapeValue(forestName)}'");

                if (credentials is not null)
                {
                    return credentials;
                }

                logger.Warn($"Credentials for forest {forestName} was not found");
            }

            return null;
        }

        /// <summary>
        /// Takes the first domain partition matching the filter, with its credential expanded. It
        /// returns null when there is no partition or the partition has no credential.
        /// </summary>
        private async Task<passwordCredential?> GetDomainCredentialsAsync(string filter)
        {
            var opts = new FilterOption(filter);
            var expandOpts = new ExpandOption(nameof(managedPartition.credential));

            var domain = await requestService.SearchFirstAsync<managedPartition>(
                GraphPath.Domains, null, new QueryOption[] { opts, expandOpts });

            return domain?.credential;
        }
    }
}
