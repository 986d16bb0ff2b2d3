using Cyverex.ServiceManager.Logging.Contracts;
using System;
using System.Threading;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Represents an current execution context.
	/// </summary>
	public interface IExecutionContext : IDisposable
	{
		/// <summary>
		/// Gets the context created time.
		/// </summary>
		DateTime Created { get; }
		/// <summary>
		/// Gets a human readable context name.
		/// </summary>
		string Name { get; }
		/// <summary>
		/// Gets a unique context id.
		/// </summary>
		string Id { get; }

		/// <summary>
		/// Gets whether context is external.
		/// </summary>
		bool IsExternal { get; }

		/// <summary>
		/// Gets whether job context.
		/// </summary>
		bool IsJob { get; }

		/// <summary>
		/// Whether the context runs on behalf of the service itself.
		/// </summary>
		bool IsService { get; }
		/// <summary>
		/// Whether the context has been disposed and its resources released.
		/// </summary>
		bool IsDeallocated { get; }
		/// <summary>
		/// Gets a current execution cancellation token.
		/// </summary>
		CancellationToken CancellationToken { get; }
		/// <summary>
		/// Gets a current cancellation counter.
		/// </summary>
		int CanceledTokenNumber { get; }
		/// <summary>
		/// Gets a current token allocation couter.
		/// </summary>
		int TokenCount { get; }
		/// <summary>
		/// Gets all variables.
		/// </summary>
		IVariables Variables { get; }
		
		/// <summary>
		/// Gets an information about current action context if any.
		/// </summary>
		IActionContext ActionContext { get; }
		/// <summary>
		/// Gets messages cache.
		/// </summary>
		IActionMessages Messages { get; }
		/// <summary>
		/// Error and retry handler used for work in this context.
		/// </summary>
		IErrorHandler ErrorHandler { get; }
	}
}
