/*
 * Resets machine account passwords on the local domain controller and, optionally, on other domain
 * controllers, with the Kdc service stopped for the whole time. Inside the InvokeActionAsync
 * wrapper it stops Kdc, purges Kerberos tickets, and resets the local "<machine>$" account. It
 * then resets each AllDCPasswords entry except the local one. A finally block restarts Kdc whether
 * these steps succeed or throw. Tolerated failures are collected as warnings and turn the result
 * into SuccessWithWarningsActionResult.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Security.Native;
using log4net;
using System.ComponentModel;

namespace Cyverex.Agent.ForestRecovery
{
    public class ResetDCPassword : AgentAction
    {
        private readonly IScmUtilService scmUtilService;
        private readonly ISecurService securService;

        public override string Name => Resources.Actions.ActionName_ResetDCPassword;

        public override AgentOp AgentOp => AgentOp.ResetDCPassword;

        public override IEnumerable<string> ArgumentNames => new string[]
        {
            nameof(WorkflowContext.DCPassword),
            nameof(WorkflowContext.AllDCPasswords)
        };

        public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            var wfctx = parameters as WorkflowContext;
            var newDCPassword = wfctx!.DCPassword;
            var allDCPasswords = wfctx.AllDCPasswords;
            // The closure below fills this list, and the method reads it afterwards to choose the
            // result type.
            var warnings = new List<string>();
            /// stop Kerberos
            await InvokeActionAsync(() =>
            {
                try
                {
                    _log.Debug("Stopping Kdc service");
                    scmUtilService.StopService("Kdc");

                    try
                    {
                        // Only a Win32Exception from the purge is tolerated. It is reported with
                        // Error severity but is still counted as a warning.
                        securService.PurgeKerberosTickets();
                    }
                    catch (Win32Exception ex)
                    {
                        _log.Warn("Purge Kerberos Tickets failed", ex);
                        var warn = string.Format(Resources.Errors.PurgeKerbTickets, ex.Message);
                        warnings.Add(warn);
                        context.Report(warn, Severity.Error);
                    }

                    // Machine account names end in '$'; for example, host DC01 gives "DC01$".
                    var localComputerAccountName = $"{Environment.MachineName}$";
                    _log.Debug($"Resetting {localComputerAccountName} computer account password");
                    // The same password is set twice in a row. There is no catch here, so a
                    // failure skips the other accounts and leaves the lambda after the finally
                    // block restarts Kdc.
                    securService.ResetComputerMachinePassword(localComputerAccountName, newDCPassword!);
                    securService.ResetComputerMachinePassword(localComputerAccountName, newDCPassword!);

                    if (allDCPasswords != null)
                    {
                        foreach (var dcPassword in allDCPasswords)
                        {
                            try
                            {
                                // Keys may come with or without the trailing '$', so "DC02" and
                                // "DC02$" both become "DC02$". The comparison with the local name
                                // is case-sensitive.
                                var dcName = dcPassword.Key.EndsWith('$') ? dcPassword.Key : dcPassword.Key + "$";
                                if (dcName != localComputerAccountName)
                                {
                                    _log.Debug($"Resetting password of the {dcName} account");
                                    securService.ResetAccountPassword(dcName, dcPassword.Value);
                                    securService.ResetAccountPassword(dcName, dcPassword.Value);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one account is reported and recorded, and the loop
                                // moves on to the next entry.
                                _log.Error($"Unable to reset account {dcPassword.Key} password ", ex);
                                var msg = string.Format(Resources.Errors.ResetAccountPassword, dcPassword.Key, ex.Message);
                                context.Report(msg, Severity.Warning);
                                warnings.Add(msg);
                            }
                        }
                    }
                }
                finally
                {
                    _log.Debug("Starting Kdc service");
                    scmUtilService.StartService("Kdc");
                }
            });
            // This is reported after the wrapper returns, even when warnings were collected.
            context.Report(String.Format(Resources.Messages.Action_ComputerPasswordReset, Environment.MachineName), Severity.Informational);

            if (warnings.Any())
            {
                return new SuccessWithWarningsActionResult(warnings);
            }
            return ActionResult.GenericSuccess;
        }

        public ResetDCPassword(ILog log,
            IScmUtilService scmUtilService,
            ISecurService securService) : base(log)
        {
            this.scmUtilService = scmUtilService;
            this.securService = securService;
        }
    }
}
