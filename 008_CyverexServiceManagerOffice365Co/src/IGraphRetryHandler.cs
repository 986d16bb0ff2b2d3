/*
 * Supplies a Polly asynchronous policy, retry parameters for a given exception, and an
 * asynchronous error check that takes the attempt number.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Polly;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IGraphRetryHandler
{
	IAsyncPolicy GetPolicy();
	ErrorRetryParameters GetRetryParams(Exception ex);
	Task<bool> HandleErrorAsync(Exception ex, int attempt, CancellationToken cancellationToken);
}
