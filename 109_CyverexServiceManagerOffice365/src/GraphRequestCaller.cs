/*
 * Runs Graph calls under the retry policy supplied by the retry handler. Any failure inside an
 * attempt is translated before it leaves the attempt, so the policy sees the translated exception
 * types. Translators are collected once at construction and asked in order. The first non-null
 * translation is thrown; if none applies, the original exception is thrown.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using log4net;
using Polly;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphRequestCaller : IGraphRequestCaller
    {
        private readonly ILog logger;
        private readonly IGraphRetryHandler graphRetryHandler;
        private readonly IGraphErrorTranslator[] translators;

        public GraphRequestCaller(ILog logger, IGraphRetryHandler graphRetryHandler, IFactory<IGraphErrorTranslator> translators)
        {
            this.logger = logger;
            this.translators = translators.GetInstances().ToArray();
            this.graphRetryHandler = graphRetryHandler;
        }

        public async Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> action, GraphEndpoint endpoint, CancellationToken cancellationToken, string? url = null)
        {
            // Translating inside the policy callback means that retry decisions are made on the
            // translated exception, not on the raw Graph error.
            var res = await GetRetryPolicy().ExecuteAsync(async c =>
            {
                try
                {
                    return await action();
                }
                catch (Exception ex)
                {
                    // TranslateErrorAsync falls back to the original exception, so the expression
                    // given to throw is not null.
                    throw await TranslateErrorAsync(ex, endpoint, url);
                }
            }, cancellationToken);

            return res;
        }

        public async Task ExecuteAsync(Func<Task> action, GraphEndpoint endpoint, CancellationToken cancellationToken, string? url = null)
        {
            await GetRetryPolicy().ExecuteAsync(async c =>
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    throw await TranslateErrorAsync(ex, endpoint, url);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// The handler is asked for a policy on every call, not once per caller.
        /// </summary>
        private IAsyncPolicy GetRetryPolicy()
        {
            return graphRetryHandler.GetPolicy();
        }

        public async Task<Exception?> TranslateErrorAsync(Exception ex, GraphEndpoint endpoint, string? url = null)
        {
            // Logged on every failed attempt, including attempts the policy later retries.
            logger.Warn($"Graph request has failed. Client: {endpoint.ClientId} : Path: {url} Message: {ex.Message}");

            // Order matters: a translator that returns non-null ends the search, so later
            // translators never see that exception.
            foreach (var t in translators)
            {
                var msg = await t.TranslateAsync(ex, endpoint, url);

                if (msg is not null)
                {
                    return msg;
                }
            }

            return ex;
        }
    }
}
