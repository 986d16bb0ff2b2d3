/*
 * Loads the archive database record named by the action's configured object path, asks the archive
 * database service to upgrade it, and reports success under the action's id and configured name.
 */
using Cyverex.ServiceManager.Common.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage;

public sealed class ArchiveUpgradeAction : JobActionBase<archiveUpgradeActionConfig>
{
    private readonly IRequestService _requestService;
    private readonly IArchiveDatabaseService _archiveService;
    public ArchiveUpgradeAction(IRequestService requestService, IArchiveDatabaseService archiveService, ILog logger) : base(logger)
    {
        _requestService = requestService;
        _archiveService = archiveService;
    }

    protected override async Task<actionResult?> SafeExecuteAsync(archiveUpgradeActionConfig actionCfg, IJobActionContext context)
    {
        // Requests every property with "*" so the upgrade receives the whole archive record.
        var archive = await _requestService.TryGetAsync<archiveDatabase>(actionCfg.archive.objectPath, new[] { "*" });
        // A null here means the record was not found, and the action stops with a
        // NotFoundException instead of returning a result.
        if (archive == null)
        {
            throw new Common.Contracts.Exceptions.NotFoundException(Errors.Archive_UpgradeJobMissingRecoverySite);
        }
        logger.Info("Upgrading archive database " + actionCfg.archive.objectPath);
        await _archiveService.UpgradeAsync(archive);
        // Success is reported only after UpgradeAsync completes; any exception it throws passes
        // out of this method.
        return new commonActionResult
        {
            id = context.ActionId,
            name = actionCfg.name,
            executionResult = executionResult.success
        };
    }
}
