/*
 * Sends a set of nested read requests to Microsoft Graph as one batch and sends again, up to five
 * times in all, the items that came back throttled, failed with a 5xx or got no recorded status.
 * BuildRequest turns each nested request into a GET item whose Id is the request's Guid, with a
 * translated path and query. BuildResponseAsync matches each response item back by that Guid,
 * stores read results through the request caller, records each item's status on the batch response
 * and gathers the items to send again. Between attempts the retry handler decides whether to go
 * on, given the attempt number and any error that aborted the batch. The flow flags decide whether
 * a failed item is only logged, recorded against that item, or stops the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;
using Microsoft.Graph;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Office365
{
    public class BatchExecutor : IBatchExecutor
    {
        /// <summary>
        /// Counts every send, the first one included, so there are at most four resends.
        /// </summary>
        private const int maxAttempts = 5;

        private readonly ILog logger;
        private readonly IGraphRetryHandler retryHandler;
        private readonly IGraphRequestCaller caller;
        private readonly IEntityTranslator entityTranslator;
        private readonly IPathTranslator pathTranslator;

        public BatchExecutor(
            IGraphRetryHandler retryHandler,
            IEntityTranslator entityTranslator,
            IPathTranslator pathTranslator,
            IGraphRequestCaller caller,
            ILog logger)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            this.logger = logger;
            this.retryHandler = retryHandler;
            this.caller = caller;
            this.entityTranslator = entityTranslator;
            this.pathTranslator = pathTranslator;
        }

        /// <summary>
        /// Each attempt sends only the items left over from the previous one; the loop ends when
        /// nothing is left, when the retry handler declines, or after maxAttempts sends.
        /// Cancellation is checked before each send.
        /// </summary>
        public async Task ExecuteAsync(IGraphClient client, BatchRequest request)
        {
            var requestsToExecute = request.NestedRequests;
            for (int idxAttempt = 1; idxAttempt <= maxAttempts; idxAttempt++)
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var nativeRequest = BuildRequest(requestsToExecute);
                var nativeResponse = await client.BatchRequestAsync(nativeRequest, token: request.CancellationToken);
                // The flag is true on attempts 1 to 4 and false on attempt 5, so the last response
                // records no Retry-After parameters.
                var result = await BuildResponseAsync(client, request, nativeResponse, idxAttempt != maxAttempts);

                requestsToExecute = result.RequestsToRetry;
                if (requestsToExecute == null || !requestsToExecute.Any())
                    break;

                logger.Info($"Retrying {requestsToExecute.Count} batch items");

                // MajorError is null when the leftover items were only throttled or got a 5xx; a
                // false answer ends the loop with those items still outstanding.
                bool retry = await retryHandler.HandleErrorAsync(result.MajorError, idxAttempt, request.CancellationToken);
                if (!retry)
                {
                    logger.Info($"Batch retrying stopped. Reqs left: {requestsToExecute.Count} Attempt: {idxAttempt}");
                    break;
                }
            }
        }

        /// <summary>
        /// Only Read and Execute requests can be built, and both are sent as GET; any other type
        /// throws NotSupportedException before anything is sent.
        /// </summary>
        private MsGraphBatchRequest BuildRequest(IList<Request> nestedRequests)
        {
            var requestItems = new List<BatchRequestItem>();

            foreach (var nested in nestedRequests)
            {
                BatchRequestItem nativeRequest = new() { Id = nested.Id.ToString() };

                var path = "/" + pathTranslator.Translate(nested.Path).ToString(true);
                switch (nested.Type)
                {
                    case RequestType.Read:
                    case RequestType.Execute:
                        var read = nested as ReadRequest;
                        //Build the URI with the actual request
                        nativeRequest.Method = HttpMethods.GET.ToString();
                        nativeRequest.Url = path;

                        var options = read.QueryOptions.Build();
                        // Options are translated by the entity type's full name; if translation
                        // leaves options X and Y the URL becomes "/path?X&Y", and if it leaves
                        // none no "?" is added.
                        options = entityTranslator.TranslateQuery(read.QueryOptions.EntityType.FullTypeName(), options);
                        if (options.Any())
                            nativeRequest.Url += $"?{string.Join("&", options.Select(item => item.ToString()))}";
                        break;
                    default:
                        throw new NotSupportedException();
                }

                requestItems.Add(nativeRequest);
            }

            return new()
            {
                Requests = requestItems
            };
        }

        /// <summary>
        /// The retry flag only controls whether the first throttled item's Retry-After value is
        /// captured; throttled items are queued for resending either way.
        /// </summary>
        private async Task<BatchResult> BuildResponseAsync(IGraphClient client, BatchRequest request, MsGraphBatchResponse nativeResponse, bool retry)
        {
            BatchResult result = new()
            {
                RequestsToRetry = new()
            };

            foreach (var responseItem in nativeResponse.Responses)
            {
                // Matching parses the item Id back into the Guid set in BuildRequest, so the order
                // of response items does not matter.
                var nested = request.NestedRequests.FirstOrDefault(item => Guid.TryParse(responseItem.Id, out var id) && id == item.Id);

                Exception error = null;
                try
                {
                    if (responseItem.Status >= 200 && responseItem.Status <= 299)
                    {
                        // A 204 has no body to translate, so the item is passed over.
                        if (responseItem.Status == 204)//No content
                            continue;
                        switch (nested.Type)
                        {
                            case RequestType.Read:
                            case RequestType.Execute:
                                var read = nested as ReadRequest;
                                // The batch body is read into the nested request's own result as
                                // the answer of a single call is, through the request caller.
                                await caller.ExecuteAsync(() => SetReadResultAsync(read, responseItem.Body), client.Endpoint,
                                    request.CancellationToken, read.Path.ToString(true));
                                break;
                            default:
                                throw new NotSupportedException();
                        }
                    }
                    else if (responseItem.Status == 429 || (responseItem.Status >= 500 && responseItem.Status <= 599))//Throttling or 5xx
                    {
                        if (retry)
                        {
                            retry = false; //Only allow a single retry so this doesn't loop foreavar
                            // The header name is matched in any letter case; a value that is not
                            // an integer gives a RetryPower of 0. For example, "Retry-After: 2"
                            // gives RetryPower 2.
                            var retryDelay = responseItem.Headers.Keys.FirstOrDefault(item => item.ToLowerInvariant() == "retry-after");
                            if (retryDelay != null)
                            {
                                _ = int.TryParse(responseItem.Headers[retryDelay], out var retryPower);
                                result.RetryParams = new ErrorRetryParameters { RetryPower = retryPower };
                            }
                        }
                        result.RequestsToRetry.Add(nested);
                    }
                    else
                        throw GetResponseError(responseItem, nested.Path);
                }
                catch (Exception err)
                {
                    // With ExcludeErrors the error is only logged, and the item's status is then
                    // recorded with a null error. Otherwise the error is kept for the item;
                    // without CompleteBatch the first error becomes MajorError and the loop stops,
                    // so later items get no status.
                    if (request.Flow.HasFlag(ExecutionFlow.ExcludeErrors))
                        logger.Warn("The batch contained one or more errors", err);
                    else
                    {
                        error = err;
                        if (!request.Flow.HasFlag(ExecutionFlow.CompleteBatch))
                        {
                            result.MajorError = err; //Major error that requires the batch to abort immediately
                            break;
                        }
                    }
                }

                request.GetResponse().SetNestedStatus(nested.Id, error);
            }

            //Requests that weren't executed due to a major error should also be retried
            foreach (var nested in request.NestedRequests)
            {
                // An item counts as done once its Id is in NestedIds; the Contains check on
                // RequestsToRetry keeps throttled items from being queued twice.
                if (!request.GetResponse().NestedIds.Contains(nested.Id) && !result.RequestsToRetry.Contains(nested))
                    result.RequestsToRetry.Add(nested);
            }

            return result;
        }

        /// <summary>
        /// A get takes the body as its entity, translated as a single read's answer is.
        /// </summary>
        private Task SetReadResultAsync(ReadRequest read, JObject body)
        {
            // Only GetObjectRequest is handled: the body is translated using the tenant id from
            // the path and the entity type name. Any other read throws NotSupportedException.
            switch (read)
            {
                case GetObjectRequest get:
                    get.SetResult(entityTranslator.FromNativeEntity(read.Path.GetTenantId(), body,
                        read.QueryOptions.EntityType.FullTypeName()));
                    return Task.CompletedTask;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Carries one attempt's outcome back to ExecuteAsync.
        /// </summary>
        internal class BatchResult
        {
            internal List<Request> RequestsToRetry { get; set; }

            internal ErrorRetryParameters RetryParams { get; set; }

            internal Exception MajorError { get; set; }
        }

        /// <summary>
        /// A body with an "error" object becomes a ServiceException carrying that Graph Error, and
        /// a status of 0 is reported as 400. Without such a body the exception comes from the
        /// status alone, with the path as its address.
        /// </summary>
        private Exception GetResponseError(BatchResponseItem responseItem, IRequestPath path)
        {
            if (responseItem.Body?.TryGetValue("error", out var errorElem) == true)
            {
                var error = errorElem.ToObject<Error>();
                var stateCode = (HttpStatusCode)(responseItem.Status == 0 ? (int)HttpStatusCode.BadRequest : responseItem.Status);
                return new ServiceException(error, null, stateCode);
            }

            return ((HttpStatusCode)responseItem.Status).ToException(ExceptionSource.Graph.WithAddress(path?.ToString(true)));
        }

        /// <summary>
        /// RetryPower is raised to RetryCount and truncated to int. For example, 2 and 3 give 8; a
        /// null argument gives int.MinValue.
        /// </summary>
        internal static int GetBackoffDelay(ErrorRetryParameters error)
        {
            if (error != null)
                return (int)Math.Pow(error.RetryPower, error.RetryCount);

            return int.MinValue;
        }
    }
}
