/*
 * Re-keys a directory database file from the boot key read out of the given SYSTEM hive file to
 * the key returned for the running machine. The work runs on the thread pool and opens the
 * database writable together with its log directory. Success is reported with the machine name
 * only after the work completes; any failure is logged and rethrown, so the action fails.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Database;
using DSInternals.DataStore;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using w32 = Cyverex.Agent.ForestRecovery.Resources;

namespace Cyverex.Agent.ForestRecovery
{
    [Serializable]
    public class ChangeBootKey : AgentAction
    {
        public ChangeBootKey(ILog logger) : base(logger)
        {
        }

        public override AgentOp AgentOp => AgentOp.ChangeBootKey;

        public override string Name => w32.Actions.ActionName_ChangeBootKey;

        public override IEnumerable<string> ArgumentNames => new[] {
            nameof(WorkflowContext.DitFilePath),
            nameof(WorkflowContext.DitLogsPath),
            nameof(WorkflowContext.SystemHiveFilePath)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var c = parameters as WorkflowContext;

            var systemHiveFilePath = c.SystemHiveFilePath;
            var ditFilePath = c.DitFilePath;
            var ditLogsPath = c.DitLogsPath;

            await InvokeActionAsync(() =>
            {
                ChangeKey(c.SystemHiveFilePath, c.DitFilePath, c.DitLogsPath);
            });

            context.Report(string.Format(Resources.Messages.Action_KeysUpdated, Environment.MachineName), Severity.Success);

            return ActionResult.GenericSuccess;
        }

        private void ChangeKey(string systemHiveFilePath, string ditFilePath, string ditLogsPath)
        {
            _log.Info($"Changing boot key. Hive: {systemHiveFilePath} Dit: {ditFilePath} Logs: {ditLogsPath}");

            // The parameterless call is kept as the current key and the hive-path call as the old
            // key. database.ChangeBootKey receives them in old-then-current order.
            var currentKey = BootKeyRetriever.GetBootKey();
            var oldKey = BootKeyRetriever.GetBootKey(systemHiveFilePath);

            try
            {
                _log.Info($"Current boot key present: {currentKey != null} Old key present: {oldKey != null}");

                // readOnly is false because the change writes to the database. The database object
                // and then its context are disposed when the using blocks end.
                using (var context = new DirectoryContext(ditFilePath, readOnly: false, ditLogsPath))
                {
                    using (var database = new DirectoryDatabase(context, _log, false))
                    {
                        database.ChangeBootKey(oldKey, currentKey);
                    }
                }
            }
            catch (Database.Exceptions.PekDecryptFailedException e)
            {
                _log.Error("Failed to change boot key. PEK could not be decrypted", e);
                throw;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to change boot key", e);
                throw;
            }
        }
    }
}
