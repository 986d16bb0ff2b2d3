/*
 * Message handler that repeats a request on server errors, throttling and concurrency-violation
 * conflicts, sleeping between attempts, and returns the last response it got.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    using Cyverex.Graph.Common.Diagnostics;

    internal sealed class HttpRequestRetryHandler : DelegatingHandler
    {
        private const int retryFixedValue = 2;

        /// <summary>
        /// Upper bound on attempts, the first one included; with 0 or less the inner handler is
        /// never called and null is returned.
        /// </summary>
        private readonly int retryCount;

        public HttpRequestRetryHandler(HttpMessageHandler inner, int retryCount)
            : base(inner)
        {
            this.retryCount = retryCount;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;

            int i = 0;
            while (i < this.retryCount)
            {
                response = await base.SendAsync(request, cancellationToken);

                // Integer division: any status from 500 to 999 counts as a server error.
                if (((int)response.StatusCode / 500) == 1)
                {
                    // Waits follow the Fibonacci numbers from CalcWaitTimeout(i + 2), that is 1,
                    // 2, 3, 5 and 8 seconds after attempts 1 to 5, and the wait also happens after
                    // the last allowed attempt before the loop ends.
                    int retryWaitTimeout = CalcWaitTimeout(++i + retryFixedValue);
                    Log.TraceWarning("Server error response code received: {0} wait for retry: {1} secs", (int)response.StatusCode, retryWaitTimeout);
                    await Task.Delay(retryWaitTimeout * 1000); 
                    continue;
                }

                if (response.StatusCode == (HttpStatusCode)429)
                {
                    i++;

                    if (response.Headers.TryGetValues("Retry-After", out var values) && (values != null) && (values.Count() > 0))
                    {
                        string retryAfter = values.FirstOrDefault();

                        Log.TraceWarning("Throttling. Retry-after: {0}", retryAfter);

                        // Non-numeric or non-positive values become 10, then two seconds are
                        // added, so '30' waits 32 seconds and 'abc' waits 12.
                        if (!int.TryParse(retryAfter.Trim(), out int result) || (result <= 0))
                        {
                            result = 10;
                        }

                        result += 2;

                        Log.TraceWarning("Throttling. Effective Retry-after: {0}", result);

                        await Task.Delay(result * 1000);
                        continue;
                    }

                    // No delay in this case: the next attempt is sent immediately.
                    Log.TraceWarning("Throttling response code received, but no Retry-after header");
                    continue;
                }
                else if ((response.StatusCode == HttpStatusCode.Conflict) && (await ConcurrencyViolationHelper.IsConcurrencyViolationAsync(response)))
                {
                    int retryWaitTimeout = CalcWaitTimeout(++i + retryFixedValue);
                    Log.TraceWarning("Concurrency violation response received: wait for retry: {0} secs", retryWaitTimeout);
                    await Task.Delay(retryWaitTimeout * 1000);
                    continue;
                }

                // Any other status, success or not, ends the loop at once.
                break;
            }

            return response;
        }

        /// <summary>
        /// Returns the Fibonacci number reached after len - 2 steps: len 3 gives 1, len 4 gives 2,
        /// len 6 gives 5, and len 2 or less gives 0.
        /// </summary>
        private static int CalcWaitTimeout(int len)
        {
            int prev1 = 0;

            int prev2 = 1;

            int result = 0;

            for (int i = 2; i < len; i++)
            {
                result = prev1 + prev2;

                prev1 = prev2;

                prev2 = result;
            }

            return result;
        }
    }
}
