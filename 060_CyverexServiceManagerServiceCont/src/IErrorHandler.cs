/*
 * Maps an exception to retry parameters and is notified of each retry with its delay and attempt
 * number.
 */
using Cyverex.ServiceManager.Logging.Contracts;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service.Contracts
{
	using Microsoft.AspNetCore.Http;

	public interface IErrorHandler
	{
		ErrorRetryParameters GetRetry(Exception exception);
		Task OnRetryAsync(Exception ex, TimeSpan delay, int attempt);
	}
}
