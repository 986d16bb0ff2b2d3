/*
 * Fills in missing properties on stored domain objects, both during a contract version upgrade and
 * after initialization. Each pass reads all domains from the request service, keeps those the
 * given predicate selects, and patches them. dnsHost is set from the domain name if it is absent;
 * then forest name, distinguished name and SID are read from the live domain through the domain
 * manager. If that lookup fails, only a distinguished name derived from the DNS name is written.
 * Update failures are logged per domain and do not stop the pass.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Upgrade
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Contracts;
    using log4net;
    using Provider.Contracts;
    using Provider.Contracts.Query;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Service.Contracts;
    using Storage.Contracts;
    using Utils;
    using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;

    internal sealed class ContractsUpgrader : IContractUpgrader, IInitializationTask
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IAdDomainManager domainManager;

        public ContractsUpgrader(IAdDomainManager domainManager, IRequestService requestService, ILog logger)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.domainManager = domainManager;
        }

        public async Task UpgradeAsync(int currentVersion, int newVersion)
        {
            // The version thresholds are checked separately, so upgrading from below 96 runs both
            // passes: first over every domain, then over those still lacking domainSid.
            if (currentVersion < 96)
            {
                // forest* and dns* properties have been added
                await this.UpdateDomainPropertiesAsync(domain => true);
            }

            if (currentVersion < 101)
            {
                // domainSid properties has been added
                await this.UpdateDomainPropertiesAsync(domain => !domain.IsNotNullValue("domainSid"));
            }
        }

        public async Task PostInitializeAsync()
        {
            // During database import, any property set after 96 appears to be missing, so we force update
            await this.UpdateDomainPropertiesAsync(
                domain => !domain.IsNotNullValue("dnsHost") || !domain.IsNotNullValue("forestId") || !domain.IsNotNullValue("forestName") || !domain.IsNotNullValue("distinguishedName"));
        }

        private async Task UpdateDomainPropertiesAsync(Func<GraphObject, bool> filter)
        {
            logger.Info("Verify domains have all mandatory properties");

            // The filter is applied after the full domain list is loaded, so the service is
            // queried once per pass however many domains match.
            var dbDomains = (await this.requestService.SearchAllAsync(GraphPath.Domains)).Where(filter);
            foreach (var dbDomain in dbDomains)
            {
                logger.Info("Updating domain properties for " + dbDomain.GetName());
                var patch = new GraphObject();
                // dnsHost is patched on its own first, so it is stored even if the live domain
                // lookup below fails.
                if (!dbDomain.IsNotNullValue("dnsHost"))
                {
                    patch.Set("dnsHost", dbDomain.GetName());
                    await this.UpdateDomainPropertiesAsync(dbDomain, patch);
                }

                // A fresh patch object keeps the dnsHost change from being sent a second time with
                // the other properties.
                patch = new GraphObject();
                try
                {
                    var domain = await this.domainManager.GetByIdAsync(dbDomain.GetId());
                    patch.Set("forestName", domain.ForestName);
                    patch.Set("forestId", domain.ForestName);
                    patch.Set("distinguishedName", domain.DistinguishedName);
                    patch.Set("domainSid", domain.ObjectSid);
                }
                catch (Exception exception)
                {
                    logger.WarnFormat("Failed to load domain: '{0}'. Error: {1}", dbDomain.GetName(), exception);
                    // When the domain cannot be read, the distinguished name is computed from the
                    // stored name so the domain still gets that mandatory property; forest and SID
                    // values are not written.
                    patch.Set("distinguishedName", AdUtils.GetDomainDnFromDnsName(dbDomain.GetName()));
                }

                await this.UpdateDomainPropertiesAsync(dbDomain, patch);
            }
        }

        private async Task UpdateDomainPropertiesAsync(GraphObject entity, GraphObject newEntity)
        {
            // Errors are logged and swallowed, so one failing domain does not abort the update of
            // the others.
            try
            {
                await this.requestService.UpdateAsync(GraphPath.Build(GraphPath.Domains, entity.GetId()), newEntity, true);
            }
            catch (Exception exception)
            {
                logger.Error("Failed to upgrade domain " + entity.GetId(), exception);
            }
        }
    }
}
