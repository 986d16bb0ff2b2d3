using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts
{
    /// <summary>
    /// Looks up, deletes, trims and handles failed recovery sites for a recovery plan.
    /// TryDeleteSiteAsync reports success as a Boolean, so callers must check it when deletion has
    /// to have happened. RetainSitesAsync keeps at least siteCount sites for a plan and removes
    /// older ones beyond that count. ProcessFailedSitesAsync applies the chosen failed-site action
    /// to every failed site of the plan, while ProcessFailedSiteAsync applies it to a single given
    /// site; both accept an optional cancellation token that defaults to none.
    /// </summary>
    public interface IRecoverySiteService
    {
        /// <summary>
        /// Get last recovery site for a given plan
        /// </summary>
        /// <param name="planId">Recovery plan ID</param>
        Task<azureRecoverySite> GetLastSiteAsync(string planId);

        /// <summary>
        /// Delete recovery site
        /// </summary>
        /// <param name="site">Site to delete</param>
        /// <param name="messages">Logging</param>
        Task<bool> TryDeleteSiteAsync(azureRecoverySite site, IActionMessages messages);

        /// <summary>
        /// Checks that no more than limit sites are preserved for future use
        /// </summary>
        /// <param name="planId">Recovery plan ID</param>
        /// <param name="siteCount">Minimal count of sites to keep</param>
        /// <param name="messages">Logging</param>
        Task RetainSitesAsync(string planId, int siteCount, IActionMessages messages);

        /// <summary>
        /// Process failed sites for a given plan calling supplied opertion
        /// </summary>
        /// <param name="planId">Plan to operate on</param>
        /// <param name="siteOperation">Expected action to perform on a failed site</param>
        /// <param name="messages">Logging</param>
        /// <param name="token">Cancellation token</param>
        Task ProcessFailedSitesAsync(string planId, failedSiteAction siteOperation, IActionMessages messages, CancellationToken token = default);

        /// <summary>
        /// Delete failed site
        /// </summary>
        /// <param name="site">Site to delete or ignore</param>
        /// <param name="siteOperation">Expected action to perform on a failed site</param>
        /// <param name="messages">Logging</param>
        /// <param name="token">Cancellation token</param>
        Task ProcessFailedSiteAsync(azureRecoverySite site, failedSiteAction siteOperation, IActionMessages messages, CancellationToken token = default);
    }
}
