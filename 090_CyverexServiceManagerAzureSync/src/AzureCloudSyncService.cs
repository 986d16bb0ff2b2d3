/*
 * Discovers Azure AD cloud sync setups, registers them as sync-server entries and starts their
 * synchronization jobs, with every remote call going through the injected request service.
 * Discovery runs DiscoverAndPersistAsync: it lists tenants and each tenant's published
 * provisioning resources, and GetCloudSyncConfigAsync turns each resource into a CloudSyncConfig
 * holding the domain, the tenant, a matched service principal and any existing entry.
 * RegisterConfigurationAsync then either creates that entry or the domain is linked to the
 * existing one. Starting jobs goes through GetConfigAsync, then GetJobsAsync, which sorts the
 * principal's jobs by template. The instance keeps no state beyond its three injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.AzureSync.Contracts.Services;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.AzureSync
{
    public class AzureCloudSyncService : IAzureCloudSyncService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IManagementSystems managementSystems;

        public AzureCloudSyncService(
            IRequestService requestService,
            IManagementSystems managementSystems,
            ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.managementSystems = managementSystems;
        }

        public async Task CreateConfigurationAsync(softLink publishedResourceLink)
        {
            // The resource is read again from its object path, so the configuration is built from
            // its current Graph state; RegisterConfigurationAsync rejects it if it is incomplete
            // or already registered.
            GraphObject resource = await this.requestService.GetAsync(publishedResourceLink.objectPath);

            CloudSyncConfig config = await this.GetCloudSyncConfigAsync(resource);
            await this.RegisterConfigurationAsync(config);
        }
        
        public async Task StarSyncJobsAsync(String configurationId)
        {
            SyncJobs jobs = await this.GetJobsAsync(configurationId);

            // GetJobsAsync returns a new SyncJobs even when no jobs exist, so this check means
            // neither template was found.
            if (jobs.Provisioning == null && jobs.PasswordHash == null)
            {
                throw new NotFoundException(Errors.AzureSync_CloudSyncJobsNotFound);
            }

            if (jobs?.Provisioning?.Native != null)
            {
                // A paused provisioning job throws before the password-hash job is looked at, so
                // that job is not started either; the extra read fetches only the name for the
                // message and falls back to the id.
                if (jobs.Provisioning.Disabled)
                {
                    azureADCloudSyncConfiguration config = await this.GetConfigAsync(configurationId, new[] { "name" });
                    throw new UnavailableException(Errors.AzureSync_CloudSyncDisabled.SafeFormat(config?.name ?? configurationId));
                }

                this.logger.Info($"Starting provisioning sync job {jobs.Provisioning.Native}");
                await this.requestService.ExecuteActionAsync(GraphPath.Build(jobs.Provisioning.Native.GetObjectPath(), "microsoft.graph.start"));
            }

            // A paused password-hash job is skipped silently, unlike a paused provisioning job.
            if (jobs?.PasswordHash?.Native != null && !jobs.PasswordHash.Disabled)
            {
                this.logger.Info($"Starting PasswordHash sync job {jobs.PasswordHash.Native}");
                await this.requestService.ExecuteActionAsync(GraphPath.Build(jobs.PasswordHash.Native.GetObjectPath(), "microsoft.graph.start"));
            }
        }

        /// <summary>
        /// Returns only the domains whose jobs were started. Domains with no matching configuration
        /// are skipped without a message. A failure for one domain is logged and reported as a
        /// warning, and the loop continues; messages may be null.
        /// </summary>
        public async Task<IEnumerable<GraphObject>> StartDomainSyncAsync(IEnumerable<GraphObject> domains, IActionMessages messages)
        {
            var succeeded = new HashSet<GraphObject>();

            foreach (GraphObject domain in domains)
            {
                azureADCloudSyncConfiguration config = await this.GetConfigByDomainAsync(domain);
                if (config != null)
                {
                    try
                    {
                        if (messages != null)
                        {
                            await messages.ReportAsync(Messages.AzureSync_RunningCloudSync, config.name);
                        }

                        await this.StarSyncJobsAsync(config.id);
                        succeeded.Add(domain);
                    }
                    catch (Exception e)
                    {
                        this.logger.Warn($"Failed to run cloud sync for domain {domain}", e);

                        if (messages != null)
                        {
                            await messages.ReportWarningAsync(Messages.AzureSync_RunningCloudSyncFailed, config.name, e.Message);
                        }
                    }
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Resources without a domain id are ignored. Errors from a single resource are logged and
        /// do not stop discovery, and a failed tenant listing yields no tenants.
        /// </summary>
        public async Task DiscoverAndPersistAsync()
        {
            IEnumerable<GraphObject> tenants = await this.GetTenantsAsync();
            foreach (GraphObject tenant in tenants)
            {
                IEnumerable<GraphObject> resources = await this.requestService.SearchAllAsync(GraphPath.Build(tenant.GetObjectPath(), "onPremisesPublishingProfiles/provisioning/publishedResources"));
                foreach (GraphObject resource in resources)
                {
                    try
                    {
                        CloudSyncConfig config = await this.GetCloudSyncConfigAsync(resource);
                        if (!config.DomainId.IsEmpty())
                        {
                            // An unregistered config is created together with its domain link by
                            // RegisterConfigurationAsync, so the separate link step is skipped.
                            if (!config.Registered)
                            {
                                await this.RegisterConfigurationAsync(config);
                                continue;
                            }

                            // For an entry that already exists, the domain is linked to it. This
                            // can run again on each discovery pass.
                            if (!config.ExistingId.IsEmpty())
                            {
                                await this.requestService.LinkAsync(GraphPath.Build(GraphPath.SyncServers, config.ExistingId, "domains"), GraphPath.Build(GraphPath.Domains, config.DomainId));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.Warn($"Failed to process discovered cloud sync config {resource}", e);
                    }
                }
            }
        }

        /// <summary>
        /// Never throws for a failed lookup: errors are logged and an empty CloudJobs is returned,
        /// with either job left null when its template is missing.
        /// </summary>
        public async Task<CloudJobs> GetSyncJobsAsync(String configurationId)
        {
            CloudJobs result = new CloudJobs();

            // Get cloud sync job
            try
            {
                SyncJobs jobs = await this.GetJobsAsync(configurationId);
                result.PasswordHashJob = jobs?.PasswordHash?.Converted;
                result.ProvisioningJob = jobs?.Provisioning?.Converted;
            }
            catch (Exception e)
            {
                this.logger.Warn("Failed to retrieve sync jobs " + configurationId, e);
            }

            return result;
        }

        public async Task<IEnumerable<GraphObject>> GetAgentsAsync(String configurationId)
        {
            var azureCloudSyncConfiguration = await this.GetConfigAsync(configurationId, new[] { GraphProperty.All, nameof(azureADCloudSyncConfiguration.servicePrincipal)});
            // The underscore keeps similar group names apart: for group "G1" an agent named "G1_a"
            // matches, but "G10_a" does not. Agents with no displayName are excluded.
            String groupNamePrefix = azureCloudSyncConfiguration.provisioningAgentGroup + "_";
            List<GraphObject> agents = await this.requestService.SearchAllAsync(GraphPath.Build(azureCloudSyncConfiguration.tenant.GetObjectPath(), "onPremisesPublishingProfiles/provisioning/agents"));
            return agents.Where(p => p.Get<String>("displayName")?.StartsWith(groupNamePrefix) ?? false);
        }

        /// <summary>
        /// Holds the two jobs that GetJobsAsync recognises, keyed by template; a property stays
        /// null when no job has that template.
        /// </summary>
        internal class SyncJobs
        {
            internal SyncJob Provisioning { get; set; }
            internal SyncJob PasswordHash { get; set; }
        }

        /// <summary>
        /// Pairs the raw Graph job, which supplies the object path for the start action, with its
        /// converted summary. Disabled comes from a status code of "Paused".
        /// </summary>
        internal class SyncJob
        {
            internal cloudSyncJob Converted { get; set; }
            internal GraphObject Native { get; set; }
            internal Boolean Disabled { get; set; }
        }

        private async Task<SyncJobs> GetJobsAsync(String configurationId)
        {
            var azureCloudSync = await this.GetConfigAsync(configurationId, null);
            // NotFound is raised when the principal's object path is present but empty; a null
            // path falls through to the job search.
            if (azureCloudSync.servicePrincipal?.objectPath?.IsEmpty() == true)
            {
                throw new NotFoundException(Errors.AzureSync_CloudSyncNotConfigured.SafeFormat(azureCloudSync?.name ?? configurationId));
            }

            var result = new SyncJobs();
            var jobs = await this.requestService.SearchAllAsync(GraphPath.Build(azureCloudSync.servicePrincipal?.objectPath, "synchronization/jobs"));
            foreach (var job in jobs)
            {
                SyncJob syncJob = new SyncJob() { Native = job, Converted = this.ConvertJob(job) };
                syncJob.Disabled = syncJob.Converted.status?.Is("Paused") ?? false;
                // Jobs without a template, or with any other template, are ignored. If two jobs
                // share a template, the later one in the search result wins.
                if (syncJob.Converted?.template != null)
                {
                    if (syncJob.Converted.template.Is("AD2AADProvisioning"))
                    {
                        result.Provisioning = syncJob;
                    }
                    else if (syncJob.Converted.template.Is("AD2AADPasswordHash"))
                    {
                        result.PasswordHash = syncJob;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the template, status code, last run time and last error into a cloudSyncJob;
        /// fields whose source value is absent stay at their defaults.
        /// </summary>
        private cloudSyncJob ConvertJob(GraphObject nativeJob)
        {
            cloudSyncJob result = new cloudSyncJob();
            result.template = nativeJob.Get<String>("templateId", null);

            GraphObject status = nativeJob.Get<GraphObject>("status", null);
            result.status = status.Get<String>("code", null);
            GraphObject lastExecution = status.Get<GraphObject>("lastExecution", null);

            if (lastExecution != null)
            {
                // A default DateTime stands for an absent value, so timeEnded is preferred and
                // timeBegan is used only when timeEnded is missing. When both are missing,
                // lastExecutionDateTime is left unset.
                DateTime lastExecutionDateTime = lastExecution.Get<DateTime>("timeEnded");
                if (lastExecutionDateTime == default(DateTime))
                {
                    lastExecutionDateTime = lastExecution.Get<DateTime>("timeBegan");
                }

                if (lastExecutionDateTime != default(DateTime))
                {
                    result.lastExecutionDateTime = lastExecutionDateTime;
                }

                GraphObject error = lastExecution.Get<GraphObject>("error", null);
                if (error != null)
                {
                    result.errorCode = error.Get<String>("code", null);
                    result.errorMessage = error.Get<String>("message", null);
                }
            }
            
            return result;
        }

        private Task<azureADCloudSyncConfiguration> GetConfigAsync(String configurationId, IEnumerable<string> attrs)
        {
            // The final path segment selects the azureADCloudSyncConfiguration type of the
            // sync-server entry; a null attrs list is passed through to the request service
            // unchanged.
            return this.requestService.GetAsync<azureADCloudSyncConfiguration>(GraphPath.Build(GraphPath.SyncServers, configurationId, "cyverex.graph.azureADCloudSyncConfiguration"), attrs);
        }

        private async Task<azureADCloudSyncConfiguration> GetConfigByDomainAsync(GraphObject domain)
        {
            // configId holds the domain's own id, and it is compared with the id of each entry's
            // syncServer link.
            String configId = domain.GetObjectPathId();
            // Only the syncServer property is requested, and the entries are scanned in order. The
            // first whose link id matches is cloned and returned, and null is returned when none
            // matches.
            List<GraphObject> configs = await this.requestService.SearchAllAsync(GraphPath.Build(GraphPath.SyncServers), new[] { nameof(managedPartition.syncServer) });
            foreach (var config in configs)
            {
                managedPartition syncDomain = config.Get<GraphObject>(nameof(managedPartition.syncServer), null)?.Clone<managedPartition>();
                if (syncDomain?.GetObjectPathId().Is(configId) == true)
                {
                    azureADCloudSyncConfiguration cast = config.Clone<azureADCloudSyncConfiguration>();
                    return cast;
                }
            }

            return null;
        }

        private async Task RegisterConfigurationAsync(CloudSyncConfig config)
        {
            // Checks run in this order: a missing name or tenant gives BadRequest, a missing
            // principal gives NotFound, and an existing entry gives Conflict.
            if (config?.Name.IsEmpty() == true || config?.TenantId.IsEmpty() == true)
            {
                throw new BadRequestException();
            }

            if (config.Principal == null)
            {
                throw new NotFoundException(Errors.AzureSync_CloudSyncNotConfigured.SafeFormat(config.Name));
            }

            if (config.Registered)
            {
                throw new ConflictException(Errors.AzureSync_CloudSyncAlreadyExists.SafeFormat(config.Name));
            }

            azureADCloudSyncConfiguration sync = new azureADCloudSyncConfiguration()
            {
                name = config.Name,
                publishedResource = config.Resource.ToSoftLink(),
                servicePrincipal = config.Principal.ToSoftLink(),
                tenant = new managedTenant() { id = config?.TenantId }
            };

            // The domain link is attached at creation only when a domain id is known; otherwise
            // the entry is created without domains.
            if (!config.DomainId.IsEmpty())
            {
                sync.domains = new managedPartition[] {new managedPartition(){ id = config.DomainId } };
            }

            this.logger.Info($"Registering cloud sync {config.Name}");
            await this.requestService.CreateAsync(GraphPath.SyncServers, sync);
        }

        /// <summary>
        /// Builds the config step by step from the resource. Without a scoped domain, no tenant is
        /// known, so Principal and ExistingId stay null and the config counts as unregistered.
        /// </summary>
        private async Task<CloudSyncConfig> GetCloudSyncConfigAsync(GraphObject syncResource)
        {
            String desiredStateGroupNamePrefix = "ADDirectorySync_";
            CloudSyncConfig config = new CloudSyncConfig();
            config.Resource = syncResource;

            GraphObject domain = syncResource.Get<GraphObject>(GraphProperty.Scope, null)?.Get<GraphObject>(GraphProperty.Domain, null);
            if (domain != null)
            {
                config.Name = domain.Get<String>(GraphProperty.Dns, null);
                config.TenantId = domain.Get<String>(GraphProperty.TenantId, null);
                config.DomainId = domain.GetObjectPathId();
            }

            if (!config.TenantId.IsEmpty())
            {
                var groups = await this.requestService.SearchAllAsync(GraphPath.Build(GraphPath.MsGraphTenants, config.TenantId, "groups"));
                // Each group whose display name starts with the prefix triggers a
                // service-principal search. A later group with a match overwrites the Principal
                // chosen by an earlier one.
                foreach (GraphObject group in groups.Where(p => p.Get<String>(GraphProperty.DisplayName)?.StartsWith(desiredStateGroupNamePrefix) ?? false))
                {
                    var servicePrincipals = await this.requestService.SearchAllAsync(GraphPath.Build(GraphPath.MsGraphTenants, config.TenantId, "servicePrincipals"), null,
                        new QueryOption[] { new FilterOption($"contains({GraphProperty.AppDisplayName}, '{UriHelper.EscapeValue(group.Get<String>(GraphProperty.DisplayName) + GraphProperty.ArgumentConcat)}')") });
                    if (servicePrincipals.Count > 0)
                    {
                        config.Principal = servicePrincipals.First();
                    }
                }

                // Discover tenant config
                var tenantCongigId = GraphPath.Build(GraphPath.SyncServers, config.TenantId);
                // The sync-server entry is keyed by tenant id. Any failure to read it is
                // swallowed, which leaves ExistingId null and marks the config as not registered.
                try
                {
                    GraphObject tenantConfig = await this.requestService.GetAsync(GraphPath.Build(tenantCongigId));
                    config.ExistingId = tenantConfig.GetId();
                }
                catch (Exception)
                {
                }
            }

            return config;
        }

        /// <summary>
        /// Listing failures are logged and an empty array is returned, so DiscoverAndPersistAsync
        /// simply does nothing.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetTenantsAsync()
        {
            try
            {
                List<GraphObject> tenants = await this.requestService.SearchAllAsync(GraphPath.MsGraphTenants);
                this.logger.Info($"Found {tenants.Count} tenants(s)");
                return tenants;
            }
            catch (Exception e)
            {
                this.logger.Warn("Unable to enum tenants.", e);
            }

            return Array.Empty<GraphObject>();
        }

        /// <summary>
        /// Working state for one published resource. Name is the domain's DNS name, DomainId and
        /// TenantId come from its scope, and ExistingId is the id of any existing sync-server
        /// entry.
        /// </summary>
        internal class CloudSyncConfig
        {
            internal String Name { get; set; }
            internal GraphObject Principal { get; set; }
            internal GraphObject Resource { get; set; }
            internal String DomainId { get; set; }
            internal String TenantId { get; set; }
            internal String ExistingId { get; set; }
            /// <summary>
            /// Registered depends only on ExistingId, which is set when the tenant's sync-server
            /// entry could be read; an empty but non-null id still counts as registered.
            /// </summary>
            internal Boolean Registered => this.ExistingId != null;
        }
    }
}
