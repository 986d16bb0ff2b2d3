using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Represents an action that could be executed inside a <see cref="IJob"/>.
/// </summary>
public interface IJobAction
{
	/// <summary>
	/// Peforms an <see cref="IJob"/> execution.
	/// </summary>
	/// <param name="context">The job context.</param>
	/// <returns>The result of the execution.</returns>
	Task<actionResult> ExecuteAsync(IJobActionContext context);

	/// <summary>
	/// Peforms an <see cref="IJob"/> execution verification, for safety.
	/// </summary>
	/// <param name="context">The job context.</param>
	/// <returns>The result of the execution.</returns>
	Task<actionResult> VerifyAsync(IJobActionContext context)
	{
		// The default verification does nothing and reports an idle-run success.
		return Task.FromResult<actionResult>(new commonActionResult
		{
			id = context.ActionId,
			executionResult = executionResult.success,
			idleRun = true,
			name = context.Name
		});
	}

	/// <summary>
	/// Notifies the complete of this action.
	/// </summary>
	/// <param name="context">The job context.</param>
	Task CompleteAsync(IJobActionContext context)
	{
		return Task.CompletedTask;
	}

	/// <summary>
	/// Inserts the action data output.
	/// </summary>
	/// <param name="context">The job context.</param>
	/// <param name="data">The data to insert.</param>
	/// <returns>The result of the execution.</returns>
	Task<bool> PutDataAsync(IJobActionContext context, JobActionData data)
	{
		return Task.FromResult(true);
	}

	/// <summary>
	/// Apply custom instructions for get input data.
	/// </summary>
	/// <param name="context">The job context.</param>
	/// <param name="path">The request path.</param>
	/// <param name="defaultParams">The default query parameters.</param>
	/// <returns>The query parameters.</returns>
	Task<QueryParameters> GetQueryParamsAsync(IJobActionContext context, IRequestPath path, QueryParameters defaultParams)
	{
		// A null result means the action adds no custom query instructions, as opposed to an empty
		// parameter set.
		return Task.FromResult<QueryParameters>(null);
	}

	/// <summary>
	/// Checks the execute conditions.
	/// </summary>
	/// <param name="context">The job context.</param>
	/// <returns><c>True</c> to execute the action, otherwise it is bypassed.</returns>
	Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
	{
		// By default every action runs; returning false bypasses it.
		return Task.FromResult(true);
	}
}
