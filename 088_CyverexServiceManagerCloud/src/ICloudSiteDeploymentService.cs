/*
 * Contract for the lifecycle of a cloud recovery site: deploy, start, shut down, check running
 * state and delete resources, plus credential validation and consent URL lookup. Deploy, shutdown,
 * start and state calls take a CancellationToken and an optional IActionMessages argument, while
 * DeleteSiteResourcesAsync requires one.
 */
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Cloud
{
    public interface ICloudSiteDeploymentService
    {
        /// <summary>
        /// failureAction is passed in to govern what happens to the site when deployment fails, and
        /// the site is returned as the result.
        /// </summary>
        Task<cloudRecoverySite> DeployRecoverySiteAsync(cloudRecoverySite site, failedSiteAction failureAction, CancellationToken cancellationToken, IActionMessages messages = default);
        /// <summary>
        /// waitForCompletion decides whether the returned task waits for the shutdown to finish.
        /// </summary>
        Task ShutdownRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages = default);
        Task StartRecoverySiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages = default);
        Task<bool> IsStartedAsync(string siteId, CancellationToken cancellationToken, IActionMessages messages = default);

        Task ValidateCredentials(connectionCredential credentials);
        Task<string> GetGrantConsentUrlAsync(string accountName, string appUrl);

        Task DisconnectRelayAsync(string connectionString);

        Task DeleteSiteResourcesAsync(string siteId, IActionMessages messages);
        Task ValidateSiteProperties(GraphObject site);
        /// <summary>
        /// Synchronous, unlike the other members, and needs no site id or job id.
        /// </summary>
        cloudRecoverySite CreateEntity();
        Task<recoverySiteSettings> CreateRecoverySiteSettings(string jobId, string resourceGroupNameSuffix);
        string GetInternalDNS();
    }
}
