/*
 * Declares the contract for finding, deleting, keeping and handling failed cloud recovery sites of
 * a plan, with progress reported through IActionMessages.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Logging.Contracts;

namespace Cyverex.ServiceManager.ForestRecovery.Contracts;

public interface IRecoverySiteService
{
	Task<cloudRecoverySite> GetLastSiteAsync(string planId);

	Task<bool> TryDeleteSiteAsync(cloudRecoverySite site, IActionMessages messages);

	/// <summary>
	/// siteCount is passed as the number of sites to keep for the plan.
	/// </summary>
	Task RetainSitesAsync(string planId, int siteCount, IActionMessages messages);

	/// <summary>
	/// This plan-wide overload and the single-site one below both take a failedSiteAction and an
	/// optional cancellation token.
	/// </summary>
	Task ProcessFailedSitesAsync(string planId, failedSiteAction siteOperation, IActionMessages messages, CancellationToken token = default);

	Task ProcessFailedSiteAsync(cloudRecoverySite site, failedSiteAction siteOperation, IActionMessages messages, CancellationToken token = default);
}
