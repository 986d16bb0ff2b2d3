/*
 * Declares a step-by-step workflow over a job's action configurations: run the next action and get
 * its execution report, complete the run, read the last or every action context, and update action
 * parameters.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job actions workflow.
/// </summary>
public interface IActionsWorkflow
{
		IEnumerable<actionConfig> ActionConfigs { get; }

		Task<ExecutionReport> RunNextAsync();
		Task CompleteAsync();

		Task<ActionContext> GetLastActionAsync();
		IEnumerable<ActionContext> ActionContexts { get; }

		Task UpdateActionParametersAsync(GraphObject updateArgs);
}
