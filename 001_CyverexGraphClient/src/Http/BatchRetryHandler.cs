/*
 * Message handler that, after a JSON batch call succeeds, re-sends only the inner requests
 * answered with 429, 424 or a 409 concurrency violation, and merges the answers into one batch
 * reply. SendAsync forwards the request, then for paths ending in /$batch calls
 * ProcessInnerBatchRequestAsync. That method parses the sent batch and the reply, splits inner
 * replies into successes and retries with ParseBatchRequest, waits the largest Retry-After, builds
 * a smaller batch with BuildRetryRequestAsync and recurses on it. Successes from every round
 * collect in one list owned by SendAsync, which replaces the response body with them only when the
 * whole chain returns true.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    using Cyverex.Graph.Client.Extensions;
    using Cyverex.Graph.Client.Requests;
    using Cyverex.Graph.Client.Utils;
    using Cyverex.Graph.Common.Diagnostics;

    internal sealed class BatchRetryHandler : DelegatingHandler
    {
        public BatchRetryHandler(HttpMessageHandler inner)
            : base(inner)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);

            // A null request or URI counts as not a batch; only the path is checked, so a query
            // string does not hide the suffix.
            if (request?.RequestUri?.AbsolutePath?.EndsWith("/$batch", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                Log.TraceInformation("Analyzing batch response...");

                var successResponses = new List<BatchResponseContent.BatchInnerResponseItem>();

                // The request is passed twice: the first stays the template for headers and URI,
                // the second is the batch whose content is parsed in this round.
                if (await ProcessInnerBatchRequestAsync(request, request, response, successResponses, cancellationToken))
                {
                    var batchResponse = new BatchResponseContent();

                    batchResponse.Repsonses.AddRange(successResponses);
                    // The first reply's status code and headers stay; only the body is swapped. If
                    // any round returned false, the first reply is returned untouched, throttled
                    // items included, and successes from earlier rounds are dropped.
                    response.Content = batchResponse.GetHttpContent();
                }
            }

            return response;
        }

        /// <summary>
        /// Reads the request body back as text and deserializes it; any failure is logged and
        /// yields null, which the caller treats as a reason to leave the response alone.
        /// </summary>
        private static async Task<BatchRequestContent> ParseBacthRequestAsync(HttpRequestMessage request)
        {
            try
            {
                var requestAsString = await request.Content.ReadAsStringAsync();

                return JsonUtils.Deserialize<BatchRequestContent>(requestAsString);
            }
            catch (Exception ex)
            {
                Log.TraceWarning("ParseBacthRequest. Error: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// An empty body is passed to BatchResponseContent.Create as null; parse errors are logged
        /// and give null.
        /// </summary>
        private static async Task<BatchResponseContent> ParseBacthResponseAsync(HttpResponseMessage response)
        {
            try
            {
                var responseAsString = await response.Content.ReadAsStringAsync();

                var jsonContent = !string.IsNullOrEmpty(responseAsString) ? JsonUtils.Deserialize(responseAsString) : null;

                return BatchResponseContent.Create(jsonContent);
            }
            catch (Exception ex)
            {
                Log.TraceWarning("ParseBacthResponse. Error: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Copies the original method, URI and headers onto a new message whose body lists only
        /// requestsToRetry, copies the content type and adds fresh request id headers; the work is
        /// synchronous and wrapped in a completed task.
        /// </summary>
        private Task<HttpRequestMessage> BuildRetryRequestAsync(HttpRequestMessage originalRequest, List<BatchRequestContent.BatchInnerRequestContent> requestsToRetry)
        {
            var newRequest = new HttpRequestMessage(originalRequest.Method, originalRequest.RequestUri);

            // Add headers if any
            if (originalRequest.Headers != null)
            {
                foreach (var requestHeader in originalRequest.Headers)
                {
                    newRequest.Headers.Add(requestHeader.Key, requestHeader.Value);
                }
            }

            var newRequestContent = new BatchRequestContent
            {
                InnerRequests = new List<BatchRequestContent.BatchInnerRequestContent>(requestsToRetry)
            };

            newRequest.Content = newRequestContent.GetHttpContent();

            // Apply original ContentType
            if (originalRequest.Content?.Headers?.ContentType != null)
            {
                if (newRequest.Content?.Headers != null)
                {
                    newRequest.Content.Headers.ContentType = originalRequest.Content.Headers.ContentType;
                }
            }

            newRequest.AddRequestIdHeaders();

            return Task.FromResult(newRequest);
        }

        /// <summary>
        /// Sorts each inner reply into successResponses or, through its Id matched
        /// case-insensitively to an inner request, into requestsToRetry, and leaves retryAfter at
        /// the largest Retry-After seen on retried items, or -1 if none parses. Returns false on an
        /// empty request or reply list, or as soon as a retryable reply has no Id or no matching
        /// request; the lists may already hold items added before that point.
        /// </summary>
        private static bool ParseBatchRequest(BatchRequestContent batchRequest, BatchResponseContent batchResponse, List<BatchRequestContent.BatchInnerRequestContent> requestsToRetry, List<BatchResponseContent.BatchInnerResponseItem> successResponses, out int retryAfter)
        {
            retryAfter = -1;

            if ((batchRequest?.InnerRequests == null) || (batchRequest.InnerRequests.Count == 0))
            {
                return false;
            }

            if ((batchResponse?.Repsonses == null) || (batchResponse.Repsonses.Count == 0))
            {
                return false;
            }

            foreach (var innerResponse in batchResponse.Repsonses)
            {
                // https://developer.microsoft.com/en-us/graph/docs/concepts/known_issues#json-batching
                if (innerResponse.Status == 429 || innerResponse.Status == 424 || IsConcurrencyViolation(innerResponse))
                {
                    if (innerResponse.Id == null)
                    {
                        if (Log.IsWarnEnabled)
                        {
                            Log.TraceWarning("BatchRetryHandler Inner response does not contain id. Response: {0}", JsonUtils.SerializeJson(innerResponse));
                        }

                        return false;
                    }

                    var innerRequest = batchRequest.InnerRequests.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, innerResponse.Id));
                    if (innerRequest == null)
                    {
                        if (Log.IsWarnEnabled)
                        {
                            Log.TraceWarning("BatchRetryHandler Inner request is not found. Response: {0}", JsonUtils.SerializeJson(innerResponse));
                        }

                        return false;
                    }

                    // Example: retried items carrying Retry-After '5' and '12' leave retryAfter at
                    // 12; an item without a numeric header leaves it unchanged.
                    MaxRetryAfter(innerResponse.Headers, ref retryAfter);
                    requestsToRetry.Add(innerRequest);
                    continue;
                }

                successResponses.Add(innerResponse);
            }

            return true;
        }

        private static bool IsConcurrencyViolation(BatchResponseContent.BatchInnerResponseItem innerResponse)
        {
            // Only a 409 reply has its error code checked; any other status passes null, which
            // gives false.
            return ConcurrencyViolationHelper.IsConcurrencyViolation(innerResponse.Status == 409 ? innerResponse.GraphResponse?.GetErrorContent()?.Code : null);
        }

        private static void MaxRetryAfter(IDictionary<string, string> headers, ref int retryAfter)
        {
            if (headers == null)
            {
                return;
            }

            // Values that are not integers are skipped rather than failing the parse.
            if (headers.TryGetValue("Retry-After", out var retryAfterString) && (int.TryParse(retryAfterString, out var res)))
            {
                retryAfter = Math.Max(res, retryAfter);
            }
        }

        /// <summary>
        /// Returns true once a round has nothing left to retry, and false if the reply is not 2xx,
        /// either side fails to parse or ParseBatchRequest fails. Otherwise it waits, sends the
        /// retry batch through the inner handler and recurses, so the chain ends only when one of
        /// those returns is reached.
        /// </summary>
        private async Task<bool> ProcessInnerBatchRequestAsync(HttpRequestMessage originalRequest, HttpRequestMessage innerRequest, HttpResponseMessage innerResponse, List<BatchResponseContent.BatchInnerResponseItem> innerSuccessResponses, CancellationToken cancellationToken)
        {
            if (!innerResponse.IsSuccessStatusCode)
            {
                Log.ExtendedDebug("Batch response failed. Code: {0}", innerResponse.StatusCode);
                return false;
            }

            var batchRequest = await ParseBacthRequestAsync(innerRequest);

            var batchResponse = await ParseBacthResponseAsync(innerResponse);

            if (batchRequest == null)
            {
                Log.ExtendedDebug("ProcessInnerBatchRequestAsync: Unable to deserialize batch request.");
                return false;
            }

            if (batchResponse == null)
            {
                Log.ExtendedDebug("ProcessInnerBatchRequestAsync: Unable to deserialize batch response.");
                return false;
            }

            var requestsToRetry = new List<BatchRequestContent.BatchInnerRequestContent>();

            var successResponses = new List<BatchResponseContent.BatchInnerResponseItem>();

            if (!ParseBatchRequest(batchRequest, batchResponse, requestsToRetry, successResponses, out var retryAfter))
            {
                Log.TraceWarning("ProcessInnerBatchRequestAsync: Failed to parse batch response.");
                return false;
            }

            // Successes are stored before the retry decision, so answers from every round
            // accumulate in the caller's list.
            innerSuccessResponses.AddRange(successResponses);

            if (requestsToRetry.Count == 0)
            {
                Log.TraceWarning("ProcessInnerBatchRequestAsync: No batch requests to retry.");
                return true;
            }

            // No retried item had a usable Retry-After, so the wait falls back to 10 seconds.
            if (retryAfter < 0)
            {
                Log.ExtendedDebug("ProcessInnerBatchRequestAsync: Invalid value for RetryAfter: '{0}'. Set to '10'", retryAfter);
                retryAfter = 10;
            }

            Log.TraceInformation("Inner batch response:");
            await LogHelper.DumpResponseAsync(innerResponse, false);

            // Wait
            Log.ExtendedDebug("ProcessInnerBatchRequestAsync: RetryAfter: '{0}'", retryAfter);

            if (!Log.ExtendedLoggingDisabled)
            {
                Log.ExtendedDebug("ProcessInnerBatchRequestAsync: Requests to retry: {0}", JsonUtils.SerializeJson(requestsToRetry));
            }

            // retryAfter is in seconds, so 12 becomes a 12000 ms pause.
            await Task.Delay(retryAfter * 1000);

            using (var retryRequest = await BuildRetryRequestAsync(originalRequest, requestsToRetry))
            {
                await LogHelper.DumpRequestAsync(retryRequest, false);

                // base.SendAsync goes straight to the inner handler, so the retry batch does not
                // re-enter this handler's SendAsync; further rounds come from the recursion below.
                var retryResponse = await base.SendAsync(retryRequest, cancellationToken);

                // The retry message stays undisposed until the rest of the chain finishes, because
                // the recursive call parses its content.
                return await ProcessInnerBatchRequestAsync(originalRequest, retryRequest, retryResponse, innerSuccessResponses, cancellationToken);
            }
        }
    }
}
