/*
 * Default error handler that never supplies retry parameters and only logs retry attempts.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;

public class ServiceErrorHandler : IErrorHandler
{
    private readonly ILog logger;
    private readonly IFactory<IMessageLogger> messageLogger;

    public ServiceErrorHandler(ILog logger, IFactory<IMessageLogger> messageLogger)
    {
        this.logger = logger;
        this.messageLogger = messageLogger;
    }

    public ErrorRetryParameters? GetRetry(Exception exception)
    {
        // A null result is returned for every exception, so no retry data is offered.
        return default;
    }

    public Task OnRetryAsync(Exception ex, TimeSpan delay, int attempt)
    {
        // Nothing is logged for a null exception or when debug logging is off. The returned task
        // is already complete.
        if (ex is not null && this.logger.IsDebugEnabled)
        {
            this.logger.Debug($"Default error handler: Attempt: {attempt} Timeout: {delay} Error: {ex.Message}");
        }

        return Task.CompletedTask;
    }
}
