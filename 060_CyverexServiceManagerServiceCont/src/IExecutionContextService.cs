using System.Collections.Generic;
using System.Threading;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Shared interface for task execution context manager.
	/// </summary>
	public interface IExecutionContextService
	{
		/// <summary>
		/// Sets a current execution context.
		/// </summary>
		/// <param name="name">Specifies a context name.</param>
		/// <param name="id">Specifies a context id.</param>
		/// <param name="external">Gets whether external context.</param>
		/// <param name="token">Specifies a base cancellation token.</param>
		IExecutionContext Set(string name, string id, bool external, CancellationToken token = default);
		/// <summary>
		/// Sets a context for actions.
		/// </summary>
		/// <param name="name">Specifies an action name.</param>
		/// <param name="actionContext">Specifies an action context.</param>
		IExecutionContext Set(string name, IActionContext actionContext);
		/// <summary>
		/// Gets the current context.
		/// </summary>
		IExecutionContext Get();
		/// <summary>
		/// Gets a context by id.
		/// </summary>
		/// <param name="ctxId">Target context id.</param>
		IExecutionContext GetById(string ctxId);
		/// <summary>
		/// Gets all current contexts.
		/// </summary>
		IEnumerable<IExecutionContext> GetAll();
		/// <summary>
		/// Removes current context.
		/// </summary>
		void Remove();
	}
}
