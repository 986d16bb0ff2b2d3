/*
 * Decides whether a failed Microsoft Graph call should be retried and how long to wait, using
 * per-error rules from GraphSettings plus a built-in rule for RetryException. An exception is
 * matched first against the error handler of the current execution context, then against the
 * no-retry list, then against the retry list. The matched ErrorRetryParameters set both the delay
 * and the attempt cap. The same lookup feeds a Polly wait-and-retry policy, exposed by GetPolicy,
 * and a manual path, HandleErrorAsync, that waits itself and tells the caller to try again.
 * Resolved type names are cached in a case-insensitive dictionary shared by all lookups.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Polly;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphRetryHandler : IGraphRetryHandler
    {
        private readonly ILog logger;
        private readonly IExecutionContextService contextService;
        private readonly IAsyncPolicy retryPolicy;
        private readonly ErrorRetryParameters[] retryErrors;
        private readonly ErrorRetryParameters[] noRetryErrors;
        private readonly ConcurrentDictionary<string, Type> types;
        /// <summary>
        /// These fallbacks are used when GraphSettings leaves ErrorRetryCount or
        /// ErrorRetryTimeoutBase at zero; a base of 3 gives waits of 3, 9 and 27 seconds for
        /// attempts 1 to 3.
        /// </summary>
        private readonly int defaultRetryCount = 3;
        private readonly int defaultRetryPowerBase = 3;

        public GraphRetryHandler(IOptions<GraphSettings> graphSettings, IExecutionContextService contextService, ILog logger)
        {
            this.logger = logger;
            this.contextService = contextService;
            types = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            var options = graphSettings?.Value;
            if (options != null && options.ErrorRetryCount != 0)
            {
                defaultRetryCount = options.ErrorRetryCount;
            }
            if (options != null && options.ErrorRetryTimeoutBase != 0)
            {
                defaultRetryPowerBase = options.ErrorRetryTimeoutBase;
            }
            var internalErrors = new ErrorRetryParameters[1]
            {
                new ErrorRetryParameters { Type = typeof(RetryException).FullName }
            };
            // The RetryException rule is appended last, and FindError returns the first rule that
            // matches, so configured rules take precedence over it.
            retryErrors = options?.RetryErrors == null ? internalErrors : options?.RetryErrors.Concat(internalErrors).ToArray();
            // The configured parameter objects are changed in place: a zero RetryCount takes the
            // default, and a rule with neither a fixed timeout nor a power gets exponential
            // backoff at the default base.
            foreach (var error in retryErrors)
            {
                if (error.RetryCount == 0)
                {
                    error.RetryCount = defaultRetryCount;
                }
                if (error.RetryPower == 0 && error.RetryTimeout == 0)
                {
                    error.RetryPower = defaultRetryPowerBase;
                }
            }
            noRetryErrors = options?.NoRetryErrors ?? Array.Empty<ErrorRetryParameters>();
            // This only caps Polly as a whole, at five times the largest per-error RetryCount
            // (counts 3 and 4 give 20). The cap for each error is enforced in
            // PolicyRetryHandlerAsync, which rethrows once attempt exceeds that error's
            // RetryCount.
            var maxCount = 5 * retryErrors.Max(c => c.RetryCount);
            retryPolicy = Polly.Policy.Handle<Exception>(IsRetriable)
                .WaitAndRetryAsync(maxCount, PolicySleepProvider, PolicyRetryHandlerAsync);
        }

        public IAsyncPolicy GetPolicy() => retryPolicy;

        public ErrorRetryParameters GetRetryParams(Exception ex)
        {
            return GetRetryContext(ex)?.Params;
        }

        /// <summary>
        /// Returns false when ex is null or no rule matches. Otherwise it notifies the context's
        /// error handler, waits the computed delay and returns true so the caller repeats the call.
        /// </summary>
        public async Task<bool> HandleErrorAsync(Exception ex, int attempt, CancellationToken cancellationToken)
        {
            if (ex == null)
            {
                return false;
            }
            // Cancellation is checked before matching, so a cancelled call neither logs nor waits.
            cancellationToken.ThrowIfCancellationRequested();
            var context = GetRetryContext(ex);
            if (context.Params == null)
            {
                return false;
            }
            var delay = PolicySleepProvider(attempt, context.Params);
            if (context.ErrorHandler != null)
            {
                await context.ErrorHandler.OnRetryAsync(ex, delay, attempt);
            }
            await Task.Delay(delay, cancellationToken);
            return true;
        }

        #region Retry Policies
        internal class RetryContext
        {
            internal ErrorRetryParameters Params { get; set; }
            internal IErrorHandler ErrorHandler { get; set; }
        }

        /// <summary>
        /// The context's error handler wins when its GetRetry returns parameters. That handler is
        /// still kept when GetRetry returns null, so OnRetryAsync also runs for matches from the
        /// configured lists.
        /// </summary>
        private RetryContext GetRetryContext(Exception ex)
        {
            var context = new RetryContext();
            var errorHandler = contextService.Get()?.ErrorHandler;
            if (errorHandler != null)
            {
                context.Params = errorHandler.GetRetry(ex);
                context.ErrorHandler = errorHandler;
            }
            if (context.Params == null)
            {
                var noRetry = FindError(ex, noRetryErrors);
                if (noRetry != null)
                {
                    logger.Warn($"API call has failed: {ex.Message}. Explicit no retry.");
                    // Params stays null here, so callers treat the error as not retriable.
                    return context;
                }
                // Need to check again for error, since
                // it might be internal error, and we 
                // just swallow it without retry
                context.Params = FindError(ex, retryErrors);
                if (context.Params != null)
                {
                    logger.Warn($"API call will be retried. {ex.Message}");
                    return context;
                }
            }
            // Reached only when nothing matched; the status code is logged for the two Graph error
            // types that carry one.
            if (ex is StatusCodeException statusEx)
            {
                logger.Warn($"API call has failed [status]: {ex.Message} Status Code: {statusEx.StatusCode}. No retry.");
            }
            else
            if (ex is ServiceException svcEx)
            {
                logger.Warn($"API call has failed [svc]: {ex.Message} Status Code: {svcEx.StatusCode}. No retry.");
            }
            return context;
        }

        /// <summary>
        /// Polly calls this filter for every exception, so matching runs again in the sleep
        /// provider and the retry handler.
        /// </summary>
        private bool IsRetriable(Exception ex)
        {
            return GetRetryParams(ex) != null;
        }

        /// <summary>
        /// Polly runs this after computing the delay and before waiting. Throwing here ends the
        /// policy with the original exception once the rule stops matching or attempt passes its
        /// RetryCount.
        /// </summary>
        private async Task PolicyRetryHandlerAsync(Exception ex, TimeSpan delay, int attempt, Context ctx)
        {
            logger.Error($"Retry {attempt} Delay: {delay} Error: {ex?.Message}");
            var context = GetRetryContext(ex);
            if (context.Params == null || attempt > context.Params.RetryCount)
            {
                logger.Error($"Retrying aborted. Attempt: {attempt} Error: {ex?.Message}");
                throw ex;
            }
            logger.Error($"Retrying request failure. Attempt: {attempt} Span: {delay} Error: {ex?.Message}");
            if (context.ErrorHandler != null)
            {
                await context.ErrorHandler.OnRetryAsync(ex, delay, attempt);
            }
        }

        private TimeSpan PolicySleepProvider(int attempt, Exception ex, Context ctx)
        {
            var errorRetry = GetRetryParams(ex);
            return PolicySleepProvider(attempt, errorRetry);
        }

        /// <summary>
        /// The delay is zero past RetryCount; otherwise it is a fixed RetryTimeout in seconds when
        /// set, or power^attempt seconds. For example, RetryPower 2 at attempt 3 gives 8 s, and
        /// RetryTimeout 10 gives 10 s on every attempt. Null parameters use defaultRetryPowerBase.
        /// </summary>
        private TimeSpan PolicySleepProvider(int attempt, ErrorRetryParameters retryParams)
        {
            var power = defaultRetryPowerBase;
            if (retryParams != null)
            {
                if (attempt > retryParams.RetryCount)
                {
                    return TimeSpan.Zero;
                }
                if (retryParams.RetryTimeout != 0)
                {
                    return TimeSpan.FromSeconds(retryParams.RetryTimeout);
                }
                if (retryParams.RetryPower != 0)
                {
                    power = retryParams.RetryPower;
                }
            }
            return TimeSpan.FromSeconds(Math.Pow(power, attempt));
        }

        /// <summary>
        /// Rules are tried in array order, and those whose type cannot be resolved are skipped.
        /// Each filter narrows the same list, so a candidate from FindInnerExceptions must pass the
        /// message substring check and every Props value, read by reflection and compared as
        /// strings ignoring case.
        /// </summary>
        private ErrorRetryParameters FindError(Exception ex, ErrorRetryParameters[] errors)
        {
            foreach (var error in errors)
            {
                var errorType = GetType(error.Type);
                if (errorType == null)
                {
                    continue;
                }
                var matches = ex.FindInnerExceptions(errorType);
                if (!matches.Any())
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(error.Message))
                {
                    matches = matches
                        .Where(item => item.Message.Contains(error.Message))
                        .ToList();
                }
                if (!matches.Any())
                {
                    continue;
                }
                if (error.Props != null && error.Props.Any())
                {
                    foreach (var customProp in error.Props)
                    {
                        matches = matches.Where(item =>
                        {
                            var value = item.GetReflectionValue(customProp.Key);
                            return value != null && value.ToString().Equals(customProp.Value.ToString(), StringComparison.OrdinalIgnoreCase);
                        })
                            .ToList();
                    }
                }
                if (matches.Any())
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        /// The lookup tries the cache, then Type.GetType, then each loaded assembly. Hits are
        /// cached, but misses are not, so an unknown name is searched again on every call.
        /// </summary>
        private Type GetType(string typeName)
        {
            Type resultType;
            types.TryGetValue(typeName, out resultType);
            if (resultType != null)
            {
                return resultType;
            }
            resultType = Type.GetType(typeName);
            if (resultType != null)
            {
                types[typeName] = resultType;
                return resultType;
            }
            var list = AppDomain.CurrentDomain.GetAssemblies().ToArray();
            foreach (var a in list)
            {
                resultType = a.GetType(typeName);
                if (resultType != null)
                {
                    types[typeName] = resultType;
                    return resultType;
                }
            }
            return null;
        }
        #endregion
    }
}
