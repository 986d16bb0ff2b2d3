/*
 * A job action that shuts down a recovery site. It takes the site id from the action config, or
 * else from the result of an earlier Azure deployment action in the same job. It then calls the
 * provider's graph shutdown action on that site and waits for it to finish.
 */
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;

namespace Cyverex.ServiceManager.ForestRecovery;

/// <summary>
/// Defines recovery site shut down action.
/// </summary>
public sealed class RecoverySiteShutdownAction : JobActionBase<recoverySiteShutdownActionConfig>
{
    private readonly IRequestService requestService;

    /// <summary>
    /// Instantiates <see cref="RecoverySiteShutdownAction"/>.
    /// </summary>
    /// <param name="requestService">Provider API request service.</param>
    /// <param name="logger">Logger instance.</param>
    public RecoverySiteShutdownAction(IRequestService requestService, ILog logger) :
        base(logger)
    {
        this.requestService = requestService;
    }

    /// <inheritdoc />
    protected override async Task<actionResult> SafeExecuteAsync(recoverySiteShutdownActionConfig actionCfg, IJobActionContext context)
    {
        var siteId = actionCfg.site?.id;

        // Only a null id triggers the fallback; an empty id from the config skips it and ends at
        // the check below.
        if (siteId == null)
        {
            var result = context.JobContext.GetActionResult<azureDeploymentActionResult>();
            siteId = result?.site?.id;
        }

        // With no site id the action returns success, with true as the second argument, and makes
        // no API call.
        if (string.IsNullOrEmpty(siteId))
        {
            return context.AllocateResult<commonActionResult>(executionResult.success, true, false, null);
        }

        // The "wait" parameter set to true is passed to the shutdown action, and the call is
        // awaited before success is reported.
        await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.RecoverySites, siteId, "cyverex.graph.shutdown"),
            parameters: new Dictionary<string, object?>
            {
                { "wait", true }
            });

        // Success is reported here with false as the second argument, unlike the no-site path
        // above.
        return context.AllocateResult<commonActionResult>(executionResult.success, false, false, null);
    }
}
