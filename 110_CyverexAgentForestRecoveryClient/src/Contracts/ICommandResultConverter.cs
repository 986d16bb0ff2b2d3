/*
 * Declares how a workflow's outcome becomes an AgentCommandResult: one overload builds it from a
 * sequence of action results, the other from an exception.
 */
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Contracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Client.Contracts;

public interface ICommandResultConverter
{
    Task<AgentCommandResult> CreateResultAsync(IWorkflowContext context, IEnumerable<ActionResult> results);

    Task<AgentCommandResult> CreateResultAsync(IWorkflowContext context, Exception ex);
}
