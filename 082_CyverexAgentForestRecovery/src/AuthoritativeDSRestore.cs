/*
 * Runs a partial authoritative restore through the ntdsutil service for each requested subtree DN.
 * Null DNs are dropped, and if none remain the action is skipped with an empty result. The loop
 * runs on the thread pool. A failure for one subtree is reported as a warning and collected. The
 * final result is either the concatenated service output or, if anything failed, a
 * success-with-warnings result that carries only the error messages.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using w32 = Cyverex.Agent.ForestRecovery.Resources;

namespace Cyverex.Agent.ForestRecovery;

[Serializable]
public class AuthoritativeDSRestore : AgentAction
{
    /// <summary>
    /// Used when the workflow supplies no increment, so a null AuthVersionIncrement restores with
    /// 100000.
    /// </summary>
    private const long VERSION_INCREMENT = 100000;

    private INtdsUtilService _ntdsUtilService;

    public AuthoritativeDSRestore(ILog log, INtdsUtilService ntdsUtilService) : base(log)
    {
        _ntdsUtilService = ntdsUtilService;
    }

    public override AgentOp AgentOp => AgentOp.AuthoritativeDSRestore;

    public override IEnumerable<string> ArgumentNames => new[] {
        nameof(WorkflowContext.AuthoritativeSubtreeDN),
        nameof(WorkflowContext.AuthVersionIncrement)
    };

    public override string Name => w32.Actions.ActionName_AuthoritativeDSRestore;

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, Common.Contracts.IOperationContext context)
    {
        var c = parameters as WorkflowContext;

        var subtreeDNs = c.AuthoritativeSubtreeDN?.Where(a => a != null)?.ToArray() ?? Array.Empty<string>();
        var versionInc = c.AuthVersionIncrement;

        _log.Debug($"AuthVersionIncrement: {versionInc}");
        _log.Debug($"subtreeDN: {string.Join(", ", subtreeDNs)}");

        List<string> errorList = new List<string>();

        Contracts.ActionResult resultData = Contracts.ActionResult.Empty;
        StringBuilder output = new StringBuilder();
        // subtreeDNs is never null at this point, so this only tests for at least one entry.
        if (subtreeDNs?.Any() ?? false)
        {

            await InvokeActionAsync(() =>
            {
                var inc = versionInc ?? VERSION_INCREMENT;
                foreach (var subTree in subtreeDNs)
                {
                    try
                    {
                        output.Append(_ntdsUtilService.PartialAuthoritativeRestore(subTree, inc));

                        context?.Report(string.Format(Resources.Messages.ActionAuthRestoreSubtree, subTree, inc), Severity.Informational);
                    }
                    catch (Exception e)
                    {
                        var erroMessage = string.Format(Resources.Errors.AuthRestoreSubtree, subTree, e.Message);

                        context?.Report(erroMessage, Severity.Warning);

                        errorList.Add(erroMessage);
                    }
                }

                // Example: with three subtrees where the second throws, the output of the first
                // and third is dropped and the result holds one warning message.
                if (errorList.Count > 0)
                {
                    resultData = new SuccessWithWarningsActionResult(errorList);
                }
                else
                {
                    resultData = new Contracts.ActionResult<string>(output.ToString());
                }
            });
        }
        else
        {
            _log.Info("Non-Authoritative restore. Action skipped");
            return Contracts.ActionResult.Empty;
        }

        // resultData is assigned inside the lambda. Awaiting InvokeActionAsync first ensures that
        // assignment has happened before it is returned here.
        return resultData;
    }
}
