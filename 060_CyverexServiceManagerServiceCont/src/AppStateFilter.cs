/*
 * Runs as an MVC async action filter that awaits the injected access check for each request before
 * invoking the next step, so if the check throws, the action never runs.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Represents application state filter.
	/// </summary>
	public class AppStateFilter : IAsyncActionFilter
	{
		private readonly IApiAccessCheck apiAccessCheck;
		/// <inheritdoc/>
		public AppStateFilter(IApiAccessCheck apiAccessCheck)
		{
			this.apiAccessCheck = apiAccessCheck;
		}
		/// <inheritdoc/>
		public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
		{
			await apiAccessCheck.CheckRequestAsync(context);
			await next.Invoke();
		}
	}
}
