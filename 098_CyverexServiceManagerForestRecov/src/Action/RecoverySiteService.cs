/*
 * Manages the recovery sites deployed under a recovery plan's standby forest recovery job,
 * querying them through the request service and running delete or shutdown graph actions on them.
 * Every site query goes to the same path, built by GetDeployedSitesPath. Healthy sites are those
 * whose deployment status and recovery status are both completed: GetLastSiteAsync and
 * RetainSitesAsync work on these, while ProcessFailedSitesAsync selects the other sites and passes
 * each to ProcessFailedSiteAsync. A failed delete or shutdown is reported as a warning through the
 * action messages and returns false instead of throwing.
 */
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
    /// <summary>
    /// Service for managing recovery sites retention.
    /// </summary>
    public sealed class RecoverySiteService : IRecoverySiteService
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public RecoverySiteService(
            ILog logger,
            IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }

        /// <summary>
        /// Only deployed and recovered sites qualify; ordering is descending by last deployment
        /// time, so the first match is the latest deployed.
        /// </summary>
        public Task<cloudRecoverySite> GetLastSiteAsync(string planId)
        {
            // The enum values are placed into the filter string by interpolation, so the filter
            // compares each status field with the quoted name of its completed value.
            string deletedGraph = $"{nameof(cloudRecoverySite.deploymentStatus)} eq '{cloudSiteDeploymentStatus.completed}' and {nameof(cloudRecoverySite.recoveryStatus)} eq '{cloudSiteRecoveryStatus.completed}'";
            QueryOption[] queryOptions = new QueryOption[]
            {
                new FilterOption(deletedGraph),
                new OrderOption(nameof(cloudRecoverySite.lastDeployedDateTime), ascending: false)
            };

            // Only the first result of the search is requested, and it is returned unawaited.
            return requestService.SearchFirstAsync<cloudRecoverySite>(path: GetDeployedSitesPath(planId), options: queryOptions);
        }

        /// <summary>
        /// Keeps the siteCount newest healthy sites by creation time and deletes the older
        /// rest. A siteCount of zero or less deletes nothing.
        /// </summary>
        public async Task RetainSitesAsync(string planId, int siteCount, IActionMessages messages)
        {
            string sitePath = GetDeployedSitesPath(planId);

            // With a siteCount of zero or less, no query is made at all.
            if (siteCount > 0)
            {
                string filter = $"{nameof(cloudRecoverySite.deploymentStatus)} eq '{cloudSiteDeploymentStatus.completed}'" +
                    $" and {nameof(cloudRecoverySite.recoveryStatus)} eq '{cloudSiteRecoveryStatus.completed}'";

                // Sorting newest first means Skip below keeps the newest sites and passes on only
                // the older ones.
                QueryOption[] queryOptions = new QueryOption[]
                {
                    new FilterOption(filter),
                    new OrderOption(
                        nameof(cloudRecoverySite.createdDateTime),
                        ascending: false)
                };

                // Only objectPath and name are fetched, which is what TryDeleteSiteAsync needs to
                // report and address each site. For example, with five healthy sites and a
                // siteCount of 2, Skip drops the two newest and the three oldest are deleted.
                IEnumerable<cloudRecoverySite> sitesToRemove = (await requestService.SearchAllAsync<cloudRecoverySite>(
                    path: sitePath,
                    attributes: new[]
                    {
                        nameof(cloudRecoverySite.objectPath),
                        nameof(cloudRecoverySite.name)
                    },
                    options: queryOptions))
                    .Skip(siteCount);

                if (sitesToRemove.Any())
                {
                    foreach (cloudRecoverySite site in sitesToRemove)
                    {
                        // Deletions run one after another. TryDeleteSiteAsync catches its own
                        // errors, so one failed delete does not stop the rest.
                        await TryDeleteSiteAsync(site, messages);
                    }
                }
            }
        }

        public async Task ProcessFailedSitesAsync(
           string planId,
           failedSiteAction siteOperation,
           IActionMessages messages,
           CancellationToken cancellationToken)
        {
            // keepRunning returns before any query, so failed sites are left untouched.
            if (siteOperation == failedSiteAction.keepRunning)
            {
                return;
            }

            try
            {
                // This is the complement of the healthy filter. A site with a completed deployment
                // but an incomplete recovery matches because the second condition is true.
                string filter = $"{nameof(cloudRecoverySite.deploymentStatus)} ne '{cloudSiteDeploymentStatus.completed}'" +
                    $" or {nameof(cloudRecoverySite.recoveryStatus)} ne '{cloudSiteRecoveryStatus.completed}'";

                // Failed sites are handled oldest first.
                QueryOption[] queryOptions = new QueryOption[]
                {
                    new FilterOption(filter),
                    new OrderOption(nameof(cloudRecoverySite.createdDateTime), ascending: true)
                };

                List<cloudRecoverySite> failedSites = await requestService.SearchAllAsync<cloudRecoverySite>(
                    path: GetDeployedSitesPath(planId),
                    attributes: new[]
                    {
                        nameof(cloudRecoverySite.objectPath),
                        nameof(cloudRecoverySite.name)
                    },
                    options: queryOptions);

                foreach (cloudRecoverySite site in failedSites)
                {
                    // Each site is handled in sequence, and the caller's cancellation token is
                    // passed through for the shutdown path.
                    await ProcessFailedSiteAsync(site, siteOperation, messages, cancellationToken);
                }
            }
            catch (Exception e)
            {
                // Errors, most likely from the search itself, are logged as a warning and
                // swallowed. The method never throws, but sites after the failure point are not
                // processed.
                logger.Warn("Failed to cleanup incomplete sites", e);
            }
        }

        public async Task ProcessFailedSiteAsync(
            cloudRecoverySite site,
            failedSiteAction siteOperation,
            IActionMessages messages,
            CancellationToken token = default)
        {
            // This method is public, so it checks keepRunning again for direct callers.
            if (siteOperation == failedSiteAction.keepRunning)
            {
                return;
            }

            try
            {
                // Delete returns here so it cannot fall through to shutdown. Any action value
                // other than delete or shutdown does nothing.
                if (siteOperation == failedSiteAction.delete)
                {
                    await TryDeleteSiteAsync(site, messages);
                    return;
                }

                if (siteOperation == failedSiteAction.shutdown)
                {
                    await TryShutDownSiteAsync(site, messages, token);
                }
            }
            catch (Exception e)
            {
                // Errors are logged at error level and not rethrown.
                logger.Error($"Failed to process failed site {site}", e);
            }
        }

        public async Task<bool> TryDeleteSiteAsync(cloudRecoverySite site, IActionMessages messages)
        {
            try
            {
                // When the name is null, the object name is shown instead.
                await messages.ReportAsync(Messages.Forest_RemovingSite, site.name ?? site.objectName);

                // The delete action is addressed through the site's own object path, with no
                // parameters.
                await requestService.ExecuteActionAsync(
                    path: GraphPath.Build(site.GetObjectPath(), "cyverex.graph.delete"),
                    parameters: null);

                return true;
            }
            catch (Exception e)
            {
                await messages.ReportWarningAsync(
                   Errors.Forest_RemovingSiteFailed, site.name ?? site.objectName, e.Message);

                return false;
            }
        }

        private async Task<bool> TryShutDownSiteAsync(
            cloudRecoverySite site,
            IActionMessages messages,
            CancellationToken cancellationToken)
        {
            try
            {
                await messages
                    .ReportAsync(Messages.AzureSite_ShuttingDownSite, site.name ?? site.objectName);

                // Unlike delete, shutdown is addressed by the site's id under the recovery sites
                // collection, with a wait flag set to true.
                await requestService.ExecuteActionAsync(
                    path: GraphPath.Build(GraphPath.RecoverySites, site.id, "cyverex.graph.shutdown"),
                    parameters: new Dictionary<string, object>()
                    {
                        { "wait", true }
                    });

                return true;
            }
            catch (Exception e)
            {
                await messages.ReportWarningAsync(
                    Messages.AzureSite_ShuttingDownSiteFailed, site.name ?? site.objectName, e.Message);

                return false;
            }
        }

        /// <summary>
        /// Builds the path recovery plans / planId / standby forest recovery job / deployedSites,
        /// which all three site queries share.
        /// </summary>
        private static string GetDeployedSitesPath(string planId)
           => GraphPath.Build(GraphPath.RecoveryPlans, planId, "cyverex.graph.standbyForestRecoveryJob", "deployedSites");
    }
}
