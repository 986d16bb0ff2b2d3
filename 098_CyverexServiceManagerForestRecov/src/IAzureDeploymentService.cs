using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
    /// <summary>
    /// Contract for site deployments and maintenance
    /// </summary>
    public interface IAzureDeploymentService
    {
        /// <summary>
        /// Deploy selected recovery site
        /// </summary>
        /// <param name="site">Site to deploy</param>
        /// <param name="failureAction">Action to take when exception occurs</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="messages">Logging</param>
        Task<azureRecoverySite> DeployAzureSiteAsync(azureRecoverySite site, failedSiteAction failureAction, CancellationToken cancellationToken, IActionMessages messages = null);

        /// <summary>
        /// Shutdown recovery site given its ID
        /// </summary>
        /// <param name="siteId">Sate ID</param>
        /// <param name="waitForCompletion">Should the method wait for shutdown to complete to receive updated Status</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="messages">Logging</param>
        Task ShutdownAzureSiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages = null);

        /// <summary>
        /// Start rcovery site given its ID
        /// </summary>
        /// <param name="siteId">Sate ID</param>
        /// <param name="waitForCompletion">Should the method wait for startup to complete to receive updated Status</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="messages">Logging</param>
        Task StartAzureSiteAsync(string siteId, bool waitForCompletion, CancellationToken cancellationToken, IActionMessages messages = null);

        /// <summary>
        /// Check if Azure site is started or not using it resource group information
        /// </summary>
        /// <param name="siteId">Id of the site object</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="messages">Logging</param>
        /// <returns>If site runs returns true, otherwise - false</returns>
        Task<bool> IsStartedAsync(string siteId, CancellationToken cancellationToken, IActionMessages messages = null);

        /// <summary>
        /// Verify Subscription credentials accessibility and avialble resource quota
        /// </summary>
        /// <param name="credentials">Credentials</param>
        /// <exception cref="NotAuthorizedException">Thrown when supplied user account cannot be autheticated</exception>
        /// <exception cref="DeploymentRuntimeException">Thrown when quota exceptions occur</exception>
        /// <exception cref="AzureRuntimeException">Thrown when Azure exceptions occur</exception>
        Task ValidateCredentials(tokenCredential credentials);

        /// <summary>
        /// Get URL to navigate to for Azure tenant admin to grant consent to application to perform required discovery of infrastructure objects on his behalf in a given account
        /// </summary>
        /// <param name="accountName">Account name to which permissions are requested</param>
        /// <param name="appUrl">Redirect URL after consent is granted</param>
        Task<string> GetGrantConsentUrlAsync(string accountName, string appUrl);

        /// <summary>
        /// Disconnects relay connection revoking SAS authentication credentials on the relay namespace in Azure. This is irreversinle bu shouldn't affect any of the hybrid connection available in the namespace and can only be done once the relay have no active listeners.
        /// </summary>
        /// <param name="connectionString">SAS connection string for Azure Relay</param>
        Task DisconnectRelayAsync(string connectionString);

        /// <summary>
        /// Delete azure site resources with internal cancellation by timeout
        /// </summary>
        /// <param name="siteId">Recovery site ID</param>
        /// <param name="messages">Logging</param>
        Task DeleteSiteResourcesAsync(string siteId, IActionMessages messages);

        /// <summary>
        /// Validate site netwrok settings
        /// </summary>
        /// <param name="site">Tagret Azure recovery site deployment settings</param>
        Task ValidateSiteProperties(GraphObject site);
    }
}
