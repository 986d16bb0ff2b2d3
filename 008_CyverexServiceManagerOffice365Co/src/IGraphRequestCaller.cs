/*
 * Runs a Graph call supplied as a delegate, with or without a result, for a given endpoint and
 * optional URL, and exposes error translation for the same inputs.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IGraphRequestCaller
{
	Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> action, GraphEndpoint endpoint, CancellationToken cancellationToken, string url = null);
	Task ExecuteAsync(Func<Task> action, GraphEndpoint endpoint, CancellationToken cancellationToken, string url = null);
	Task<Exception> TranslateErrorAsync(Exception ex, GraphEndpoint endpoint, string url = null);
}
