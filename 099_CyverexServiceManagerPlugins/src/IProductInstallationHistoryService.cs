/*
 * Records the lifecycle of product installations and upgrades (initial install, start, finish,
 * cancel, stale cleanup) and serves the logs collected for an installation job.
 */
using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Plugins;

public interface IProductInstallationHistoryService
{
    Task InitialInstallation(productUpdateSettings settings);

    Task FinishUpgrade(productUpdateSettings settings);
    Task CleanupStaleUpgradeIfAny(productUpdateSettings settings, TaskExecutionResult taskResult);

    Task StartUpgrade(productUpdateSettings settings, string resultFile, string logsArchive, string tempWorkFolder, DateTime scheduledAt);

    Task CancelUpgrade(productUpdateSettings settings);

    /// <summary>
    /// ProductUpdatePolicy treats a null stream or an empty archive name in the returned pair as
    /// "no logs" and rejects the request.
    /// </summary>
    Task<(string logsArchive, Stream archiveStream)> GetLogs(IRequestPath jobObjectPath);
}
