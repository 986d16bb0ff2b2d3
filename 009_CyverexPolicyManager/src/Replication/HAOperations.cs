using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Replication;

namespace Cyverex.PolicyManager.Replication
{
    /// <summary>
    /// The high-availability operations the wizard starts (switch to a centralized database as publisher or
    /// subscriber, promote a subscriber), each run on a worker as a list of tasks whose progress the wizard reads by
    /// the operation's id. The first task connects to the database server the settings name; this engine keeps its
    /// configuration in its own SQLite databases and has no step that moves it to a database server, so an operation
    /// that connects ends with that task's error.
    /// </summary>
    internal sealed class HAOperations
    {
        private readonly ConcurrentDictionary<Guid, HAOperation> _operations = new ConcurrentDictionary<Guid, HAOperation>();

        public HAOperationresult Start(HAOperationContext context)
        {
            var operation = new HAOperation(context.Operation)
            {
                Tasks = new List<HATask>
                {
                    new HATask(Guid.NewGuid(), "Connect to " + context.Settings?.ServerName, 0),
                    new HATask(Guid.NewGuid(), "Move the configuration to " + context.Settings?.GetDbName(HADatabaseType.ConfigurationDb), 1)
                }
            };
            _operations[operation.OperationId] = operation;
            operation.StatusSet = HAOperationStatusEnum.InProgress;
            Task.Run(() => Run(operation, context));
            return new HAOperationresult { IsSuccess = true, OperationId = operation.OperationId };
        }

        /// <summary>The operation's state; null for an id no operation has.</summary>
        public HAOperation GetStatus(Guid operationId)
        {
            HAOperation operation;
            return _operations.TryGetValue(operationId, out operation) ? operation : null;
        }

        private static void Run(HAOperation operation, HAOperationContext context)
        {
            var connect = operation.Tasks[0];
            var move = operation.Tasks[1];
            try
            {
                connect.StatusSet = HATaskStatusEnum.Inprogress;
                var test = context.Settings == null ? new TestDbConnectionResult { ErrorMessage = "No database server settings." } : HADatabaseServer.Test(context.Settings);
                if (!test.Success)
                {
                    connect.CompleteWithError(test.ErrorMessage);
                    move.CompleteWithError(test.ErrorMessage);
                    return;
                }
                connect.Complete();

                move.StatusSet = HATaskStatusEnum.Inprogress;
                move.CompleteWithError("This service keeps its configuration in its SQLite databases; it has no step that moves them to a database server.");
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "HAOperations.Run: {0}", operation.Operation);
                foreach (var task in operation.Tasks)
                {
                    if (task.Status != HATaskStatusEnum.Completed)
                        task.CompleteWithError(ex.Message);
                }
            }
            finally
            {
                operation.StatusSet = HAOperationStatusEnum.Completed;
            }
        }
    }
}
