/*
 * Exposes what a running action needs: its id, name and full execution path, separate runtime and
 * public variable stores, cancellation support, a message store and an error handler that supplies
 * retry parameters.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.AccessControl;
using System.Threading;

namespace Cyverex.ServiceManager.Service.Contracts
{
	/// <summary>
	/// Represents an action context.
	/// </summary>
	public interface IActionContext
	{
		string ActionId { get; }

		string FullExecutionPath { get; }
		string Name { get; }
		IVariables RuntimeVariables { get; }
		IVariables PublicVariables { get; }
		CancellationToken CancellationToken { get; }
		bool IsCancellationRequested { get; }
		void ThrowIfCancellationRequested();
		IActionMessages Messages { get; }
		IErrorHandler ErrorHandler { get; }
	}
}
