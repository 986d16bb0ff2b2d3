/*
 * Writes a new random GUID as LastRestoreId under the SystemStateRestore registry key on the local
 * machine, then returns success.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
    /// <summary>
    /// CompleteRestore workflow action
    /// </summary>
    public class CompleteRestoreAction : AgentAction, IAgentAction
    {
        private readonly IRegistry registry;

        public override string Name => Resources.Actions.ActionName_CompleteRestore;

        public override AgentOp AgentOp => AgentOp.CompleteRestore;

        public CompleteRestoreAction(ILog log, IRegistry registry) : base(log)
        {
            this.registry = registry;
        }

        public override Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            // update restore id for connected servers to know which restore is completed
            using (var key = registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\BackupRestore", true))
            {
                // CreateSubKey opens SystemStateRestore when it already exists and creates it when
                // it does not. OpenSubKey was called with true, so the key is writable.
                using (var sysKey = key.CreateSubKey("SystemStateRestore"))
                {
                    // A fresh GUID on every run means the value changes each time the action
                    // completes.
                    sysKey.SetValue("LastRestoreId", Guid.NewGuid().ToString(), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            return ActionResult.SuccessTaskResult;
        }
    }
}
