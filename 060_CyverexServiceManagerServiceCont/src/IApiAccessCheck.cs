using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for API access state services.
	/// </summary>
	public interface IApiAccessCheck
	{
		/// <summary>
		/// Checks current request.
		/// </summary>
		/// <param name="actionContext">Specifies current api context.</param>
		/// <returns></returns>
		Task CheckRequestAsync(ActionExecutingContext actionContext);
		/// <summary>
		/// Gets a current access state.
		/// </summary>
		ApiAccessState GetApiState();
	}
}
