using Cyverex.ServiceManager.Provider.Contracts.Query;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Defines the contract for the ServiceManager job actions runner.
/// </summary>
public interface IActionRunner
{
		/// <summary>
		/// Run, skip and complete all act on the action described by the passed context.
		/// </summary>
		Task RunActionAsync(ActionContext context);
		Task SkipActionAsync(ActionContext context);
		Task CompleteAsync(ActionContext context);

		/// <summary>
		/// Returns a flag reporting whether the data was put for the action.
		/// </summary>
		Task<bool> PutDataAsync(ActionContext context, JobActionData data);

		/// <summary>
		/// The supplied default parameters are passed in for the action to build on or replace.
		/// </summary>
		Task<QueryParameters> GetQueryParamsAsync(ActionContext context, IRequestPath path, QueryParameters defaultParams);
}
