/*
 * Raises the RID pool through the LDAP service by a fixed step and then invalidates it. It returns
 * the value IncrementRidPool reported as an int result.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class RaiseRidPool : AgentAction
{
    private const int INCREMENT = 100000;

    private ILdapService ldapService;

    public override AgentOp AgentOp => AgentOp.RaiseRidPool;
    public override string Name => Resources.Actions.ActionName_RaiseRidPool;

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        int updatedRidPoolValue = 0;
        await InvokeActionAsync(() =>
        {
            // Assigned through the closure because the lambda passed to InvokeActionAsync returns
            // nothing.
            updatedRidPoolValue = ldapService.IncrementRidPool(INCREMENT);
            ldapService.InvalidateRidPool();
        });
        context.Report(string.Format(Messages.Action_RidPoolRaised, Environment.MachineName), Severity.Debug);
        return new ActionResult<int>(updatedRidPoolValue);
    }

    public RaiseRidPool(ILog log, ILdapService ldapService)
        : base(log)
    {
        this.ldapService = ldapService;
    }
}
