/*
 * Finds, registers and connects managed hosts for forest recovery, and resolves their credentials
 * from domain records stored under the domains path. Connection requests end up in
 * ConnectOnPremHostAsync. It reuses a matching host or creates one. When the agent is not online,
 * it probes the host with stored or caller-supplied credentials and retries once with the caller's
 * set. If no probe succeeds, it deletes a host it just created. Credential lookup tries the domain
 * name first and falls back to the forest name. Azure machines deployed in a recovery site are
 * matched before the on-premises path is tried.
 */
using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using MoreLinq;
using Cyverex.ServiceManager.ForestRecovery.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery
{
    public class HostDiscoveryService : IHostDiscoveryService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IHostManagementService hostService;

        public HostDiscoveryService(ILog logger, IRequestService requestService, IHostManagementService hostService)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.hostService = hostService;
        }

        /// <summary>
        /// Credentials come from the controller's domain, or from its forest if the domain yields
        /// none, and may be null when neither matches; the host service then searches by the
        /// controller's name.
        /// </summary>
        public async Task< IEnumerable<managedHost>> DiscoveryBackupHostsAsync(domainController dc)
        {
            return await hostService.FindHostsAsync(dc.name, await GetCredentialsAsync(dc.domainName, dc.forestName));
        }

        /// <summary>
        /// Unlike ConnectDomainHostAsync, the new host goes straight to the host service, with no
        /// matching against existing hosts and no connection probe.
        /// </summary>
        public async Task<managedHost> CreateDomainHostAsync(string hostName, string domain, string forest)
        {
            return await hostService.CreateManagedHostAsync(new managedHost
                {
                    name = hostName,
                    domain = domain,
                    forest = forest,
                    credentials = await GetCredentialsAsync(domain, forest),
            });
        }


        /// <summary>
        /// Runs the match, create and probe flow of ConnectOnPremHostAsync, carrying the domain or
        /// forest credentials looked up here.
        /// </summary>
        public async Task<managedHost> ConnectDomainHostAsync(string hostName, string domain, string forest)
        {
            return await ConnectOnPremHostAsync(new managedHost
            {
                name = hostName,
                domain = domain,
                forest = forest,
                credentials = await GetCredentialsAsync(domain, forest),
            });
        }

        public async Task<managedHost> ConnectAlternateHostAsync(
            string hostName,
            string account,
            string password,
            cloudRecoverySite site)
        {
            // Try to find the Azure VM by VM ID
            managedHost host = null;
            // A null site skips the Azure lookup, so only the on-premises path is tried.
            if (site is not null)
                host = await FindAzureHostAsync(hostName, site);

            if (host is null)
            {
                passwordCredential credential = null;
                // An empty account leaves the credential null, so the host connects with whatever
                // credentials are already stored for it.
                if (!string.IsNullOrEmpty(account))
                {
                    credential = new passwordCredential
                    {
                        name = account,
                        password = password,
                        type = credentialType.generic,
                    };
                }

                host = await ConnectOnPremHostAsync(new managedHost
                {
                    name = hostName,
                    credentials = credential,
                });
            }
            return host;
        }

        public async Task<managedHost> ConnectOnPremHostAsync(managedHost host)
        {
            var result = await hostService.MatchHostAsync(host);

            var createdNew = false;
            ManagedHostInfo hostInfo = null;
            // No existing host matched, so one is created; the flag lets the finally block remove
            // it again if no probe succeeds.
            if (result is null)
            {
                result = await requestService.CreateAsync<managedHost>(GraphPath.ManagedHosts, host);
                createdNew = true;
            }

            // A host whose agent already reports online is returned as is, with no probe and no
            // credential changes.
            if (result.agentStatus != agentCompoundStatus.online)
            {
                // If we cannot retrieve the credentials just ignore
                if (result.credentials is null)
                {
                    // TryGetAsync is used so that a missing credentials link yields null instead
                    // of stopping the connection attempt.
                    result.credentials = await requestService.TryGetAsync<passwordCredential>(GraphPath.Build(result.objectPath, "credentials"));
                }

                var credsUpdated = false;
                // If we don not have any remotely, we just try to update it if available
                if (result.credentials is null && host.credentials is not null)
                {
                    // Links the caller's credentials and marks them as used, so the failure path
                    // below does not retry with the same set.
                    result.credentials = await UpdateHostCredentialsAsync(result, host.credentials);
                    credsUpdated = true;
                }

                try
                {
                    logger.Info($"Connecting to host {result?.name} Account: {result.credentials?.name}");
                    hostInfo = await hostService.GetHostInfoAsync(result);
                    logger.Info($"Connected to host {result?.name}");
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to connect to host {result?.name}", ex);
                    // If the credentials haven't been updated and we have a new set to try, go for it.
                    if (!credsUpdated && host.credentials is not null && result.credentials is not null)
                    {
                        // The retry happens only when the caller's set differs from the stored one
                        // by account name or password; otherwise the first failure is rethrown. A
                        // failure on the second attempt also propagates.
                        if (host.credentials?.name != result.credentials.name || host.credentials?.password != result.credentials.password)
                        {
                            result.credentials = await UpdateHostCredentialsAsync(result, host.credentials);
                            logger.Info($"Connecting to host {result?.name} 2nd attempt. Account: {result.credentials?.name}");
                            hostInfo = await hostService.GetHostInfoAsync(result);
                            logger.Info($"Connected to host {result?.name}");
                        }
                        else
                            throw;
                    }
                    else
                        throw;
                }
                finally
                {
                    // Cleanup newly instantiated host if we failed to connect.
                    if (createdNew && hostInfo is null)
                    {
                        // Runs after a failed first or second probe, so a host created by this
                        // call is not left behind; an existing host that fails to connect is kept.
                        await requestService.DeleteAsync(GraphPath.Build(GraphPath.ManagedHosts, result.id));
                    }
                }
            }

            return result;
        }

        public async Task UpdateHostCredentialsAsync(string hostId, string domain, string forest)
        {
            var host = await requestService.TryGetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId));
            if (host is null)
                return;

            // The ?? fallback applies only to null. An empty domain is not replaced by the host's
            // domain; GetCredentialsAsync skips it instead. With domain "" and forest null, only
            // the host's forest is searched.
            var credential = await GetCredentialsAsync(domain ?? host.domain, forest ?? host.forest);
            // A missing host or a missing credential ends the call silently and leaves the
            // existing link unchanged.
            if (credential is null)
                return;

            await requestService.LinkAsync(GraphPath.Build(host.objectPath, "credentials"), credential.objectPath);
        }

        private async Task<passwordCredential> UpdateHostCredentialsAsync(managedHost host, passwordCredential credential)
        {
            // If we retrieve basic credentials let's look up for the user name with a generic or domain credentials.
            if (string.IsNullOrEmpty(credential.id))
            {
                // A credential without an id is not stored yet. It is matched to a stored one by
                // name and by a generic or activeDirectory type. The password is not part of the
                // filter, so it is compared in memory on the results, with a missing stored
                // password read as an empty string.
                var credentialFilter = $"name eq '{UriHelper.EscapeValue(credential.name)}'";
                credentialFilter += $" and ({nameof(credential.type)} eq '{credentialType.generic}' or {nameof(credential.type)} eq '{nameof(credentialType.activeDirectory)}')";
                var existingCredential = (await requestService.SearchAllAsync<passwordCredential>(
                    GraphPath.Credentials,
                    null,
                    new QueryOption[] {  new FilterOption(credentialFilter) },
                    ExecutionFlow.AdminAgent)).FirstOrDefault(item => item.Get("password", string.Empty) == credential.password);
                if (existingCredential is not null)
                    credential = existingCredential;
                else
                {
                    // An undefined type becomes generic before the create, which is one of the
                    // types the search above accepts, so a later call can find this record.
                    if (credential.type == credentialType.undefined)
                        credential.type = credentialType.generic;

                    credential = await requestService.CreateAsync<passwordCredential>(GraphPath.Credentials, credential);
                }
            }

            // The host's credentials link points at the stored record, whether it was reused,
            // newly created or passed in with an id.
            await requestService.LinkAsync(GraphPath.Build(host.objectPath, "credentials"), credential.objectPath);
            return credential;
        }
        private async Task<managedHost> FindAzureHostAsync(string hostName, cloudRecoverySite site)
        {
            if (site is null || !site.deployedMachines.Any())
                return null;

            // Machines are matched by name ignoring case, then by exact internal IP, then by exact
            // public IP, taking the first hit at each step.
            var vm = site.deployedMachines.FirstOrDefault(vm => vm.name.Equals(hostName, StringComparison.OrdinalIgnoreCase));
            if (vm is null)
            {
                vm = site.deployedMachines.FirstOrDefault(vm => vm.internalIpAddresses?.Any(a => a.Equals(hostName)) ?? false);
            }

            if (vm is null)
            {
                vm = site.deployedMachines.FirstOrDefault(vm => vm.publicIpAddresses?.Any(a => a.Equals(hostName)) ?? false);
            }

            // A machine without a VM id cannot be tied to a host, so it counts as no match.
            if (vm?.vmId is null)
                return null;

            // The stored host is found among the site's hosts by its vmInfo VM id, not by name.
            var filter = $"{nameof(managedHost.vmInfo)}/{nameof(cloudVirtualMachine.vmId)} eq '{vm.vmId}'";

            var host = await requestService.SearchFirstAsync<managedHost>(
                GraphPath.Build(site.objectPath, "hosts"),
                null,
                new QueryOption[] { new FilterOption(filter) },
                ExecutionFlow.AdminAgent);

            return host;
        }

        private async Task<passwordCredential> GetCredentialsAsync(string domainName, string forestName)
        {
            // The domain lookup wins. The forest lookup runs only when the domain name is empty or
            // has no matching record, and null is returned when both fail.
            if (!string.IsNullOrEmpty(domainName))
            {
                var credential = await GetDomainCredentialsAsync($"name eq '{UriHelper.EscapeValue(domainName)}'");
                if (credential is not null)
                    return credential;
            }

            if (!string.IsNullOrEmpty(forestName))
            {
                var credential = await GetDomainCredentialsAsync($"forestName eq '{UriHelper.EscapeValue(forestName)}'");
                if (credential is not null)
                    return credential;
            }

            return null;
        }

        private async Task<passwordCredential> GetDomainCredentialsAsync(string filter)
        {
            var filterOption = new FilterOption(filter);
            // Expanding credential returns the linked credential inline with the first matching
            // domain record, so no second request is needed.
            var expandOption = new ExpandOption("credential");
            var domain = await requestService.SearchFirstAsync<managedPartition>(GraphPath.Domains, null, new QueryOption[] { filterOption, expandOption }, ExecutionFlow.AdminAgent);
            return domain?.credential;
        }
    }
}
