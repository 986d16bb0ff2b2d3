/*
 * Connects to the backup storage described in the workflow context and returns the result for that
 * single location. The storage service resolves the file paths, and the directory of the first
 * path is reported. A failure while accessing storage is recorded on the location result rather
 * than thrown, so callers always get a StorageAccessResult with exactly one entry.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using EnsureThat;
using log4net;
using Cyverex.ServiceManager.Common.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    public class ConnectStorage : AgentAction, IAgentAction
    {
        private IStorageService _storageService;

        public override string Name => Resources.Actions.ActionName_ConnectStorage;

        public override AgentOp AgentOp => AgentOp.ConnectStorage;

        public override IEnumerable<string> ArgumentNames { get; } = new[]
        {
            nameof(WorkflowContext.BackupPath), nameof(WorkflowContext.AlternateBackupPath),
            nameof(WorkflowContext.BackupAccessUserName), nameof(WorkflowContext.BackupAccessPassword)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var ctx = parameters as WorkflowContext;
            // This check runs before the try block, so a blank BackupPath throws out of the action
            // instead of being recorded as a location failure.
            EnsureArg.IsNotNullOrWhiteSpace(ctx.BackupPath);
            var locationResult = new LocationAccessResult { path = ctx.BackupPath };
            try
            {
                // The credentials and paths are copied from the context. A null UseRestApi becomes
                // false through the == true comparison.
                var location = new BackupLocation
                {
                    account = ctx.BackupAccessUserName,
                    key = ctx.BackupAccessPassword,
                    path = ctx.BackupPath,
                    alternatePath = ctx.AlternateBackupPath,
                    storageClientType = ctx.StorageClientType,
                    useRestApi = ctx.UseRestApi == true
                };
                // resolvedPaths stays unset when the service returns null or no paths, and in that
                // case nothing is reported.
                var filePaths = await _storageService.AccessStorageAsync(location, true, context);
                if (filePaths?.Any() == true)
                {
                    locationResult.resolvedPaths = filePaths.ToArray();
                    // Only the directory of the first resolved path is shown in the report.
                    var dirName = locationResult.resolvedPaths.FirstOrDefault().PathGetDirectoryName();
                    context.Report(string.Format(Resources.Messages.Action_StorageConnected, dirName), Common.Contracts.Severity.Debug);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Failed connecting storage " + ctx.BackupPath, ex);
                // The exception message and HResult are kept on the location result, so the
                // failure travels back inside the normal return value.
                locationResult.failure = new ExecutionError
                {
                    message = ex.Message,
                    code = ex.HResult.ToString()
                };
            }

            // The result holds exactly one location entry, and it carries either resolved paths, a
            // failure, or neither.
            return new StorageAccessResult(new[] { locationResult });
        }

        public ConnectStorage(ILog log, IStorageService storageService) : base(log)
        {
            _storageService = storageService;
        }
    }
}
