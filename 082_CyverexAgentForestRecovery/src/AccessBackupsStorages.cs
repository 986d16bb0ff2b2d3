/*
 * Checks that each configured backup location can be reached and returns one access result per
 * location, in input order. Each location is handed to the storage service, and the resolved paths
 * it returns are copied into that location's result. An exception for one location is stored as
 * that result's failure and the loop moves on, so one bad location does not stop the others.
 */
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using EnsureThat;
using log4net;
using w32 = Cyverex.Agent.ForestRecovery.Resources.Actions;

namespace Cyverex.Agent.ForestRecovery;

public class AccessBackupsStorages : AgentAction
{

    private IStorageService _storageService;

    public AccessBackupsStorages(ILog log, IStorageService storageService) : base(log)
    {
        _storageService = storageService;
    }

    public override AgentOp AgentOp => AgentOp.AcessBackupStorages;

    public override IEnumerable<string> ArgumentNames => new[] { nameof(WorkflowContext.BackupLocations) };

    public override string Name => w32.ActionName_AccessBackupsStorages;

    public override async Task<ActionResult> InvokeAsync(
        IWorkflowContext parameters,
        Common.Contracts.IOperationContext context)
    {
        var c = parameters as WorkflowContext;

        // A null or empty location list throws here, before any storage is touched, rather than
        // producing an empty result.
        EnsureArg.IsNotNull(c.BackupLocations, nameof(c.BackupLocations));
        EnsureArg.HasItems(c.BackupLocations, nameof(c.BackupLocations));

        List<LocationAccessResult> results = new List<LocationAccessResult>();

        foreach (var location in c.BackupLocations)
        {
            var locationResult = new LocationAccessResult()
            {
                storageId = location.storageId,
                path = location.path,
            };

            try
            {
                // The false argument is passed through unchanged; its meaning is up to the storage
                // service.
                var r = await _storageService.AccessStorageAsync(location, false, context);
                locationResult.resolvedPaths = r.ToArray();
                _log.Info($"Accessed backup paths: \r\n {string.Join("\r\n", locationResult.resolvedPaths)}");
            }
            catch (Exception e)
            {
                // A location with no alternate paths logs "None" in place of the list.
                _log.Error($"Failed to access location: {location.path} Aux: {string.Join(", ", location.alternatePath ?? new[] { "None" })}");
                // The exception's HResult is kept as signed decimal text, next to its message.
                locationResult.failure = new ExecutionError()
                {
                    message = e.Message,
                    code = e.HResult.ToString(),
                };
            }
            // This runs after both the success and the failure branch, so the result array has
            // exactly one entry per location in BackupLocations.
            results.Add(locationResult);
        }

        return new StorageAccessResult(results.ToArray());

    }
}
