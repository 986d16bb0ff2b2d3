/*
 * Runs graph operations for the cmdlets: get, next page, update, delete, create, method call and
 * batch. Each entry point builds a GraphRequest with RequestBuilder and a RequestContext, sends it
 * through GraphClient, then passes the response to a matching PostProcess method. That method
 * raises CGraphCmdletException on failure and otherwise builds the result with the object builder
 * for GlobalConfiguration.ResourceObjectType. Update, create and call can issue a follow-up GET.
 * Batch processing reuses the same post-processing for each inner response, dispatched through
 * PostProcessAsync by request type.
 */
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities;
using Cyverex.Graph.Client.OData.Url;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Model.Batch;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Processes graph requests.
    /// </summary>
    internal class ResourceRequestProcessor
    {
        /// <summary>
        /// Gets a resource
        /// </summary>
        internal static async Task<GetResourceResult> GetResourceAsync(GraphClient client, ObjectBuilderContext context, GetResourceRequestParameters parameters)
        {
            // Failures keep their HTTP status as CGraphCmdletException; any other exception is
            // re-wrapped as a 500 carrying the original message and the exception text.
            try
            {
                var request = RequestBuilder.CreateRequest(parameters, context);
                var requestContext = RequestContext.CreateGet(client, context);

                var result = await client.ExecuteAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                // Error checks, binary and primitive handling all happen in PostProcessGet, so
                // this path only sends the request.
                return PostProcessGet(request, result, requestContext);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Gets a next page of resource
        /// </summary>
        internal static async Task<GetResourceResult> GetNextResourceAsync(GraphClient client, ObjectBuilderContext context, ResourceRequestParameters parameters, string nextLink)
        {
            try
            {
                // The next link is stored in the context because PostProcessNext re-parses it to
                // learn the URL shape of the page.
                var requestContext = RequestContext.CreateNext(client, context, nextLink);

                var result = await client.ExecuteNextAsync(requestContext.Method, nextLink,
                    parameters.HeaderOptions
                    ).ConfigureAwait(false);

                // No GraphRequest exists for a raw next link; PostProcessNext never reads its
                // request argument, so null is passed.
                return PostProcessNext(null, result, requestContext);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Updates a resource
        /// </summary>
        internal static async Task<GetResourceResult> SetResourceAsync(GraphClient client, ObjectBuilderContext context, SetResourceRequestParameters parameters)
        {
            try
            {
                var request = RequestBuilder.CreateRequest(parameters, context);
                var requestContext = RequestContext.CreateSet(client, context, parameters, request);

                var result = await client.ExecuteAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                // May issue a second request when the update response needs a re-read through
                // GetResourceAsync.
                return await PostProcessSetAsync(request, result, requestContext).ConfigureAwait(false);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Deletes a resource
        /// </summary>
        internal static async Task DeleteResourceAsync(GraphClient client, ObjectBuilderContext context, DeleteResourceRequestParameters parameters)
        {
            try
            {
                var requestContext = RequestContext.CreateDelete(client, context);
                var request = RequestBuilder.CreateRequest(parameters, context);

                var result = await client.ExecuteAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                PostProcessDelete(request, result, requestContext);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Creates a new resource
        /// </summary>
        internal static async Task<GetResourceResult> NewResourceAsync(GraphClient client, ObjectBuilderContext context, SetResourceRequestParameters parameters)
        {
            try
            {
                var request = RequestBuilder.CreateRequest(parameters, context);
                // parameters.Async decides whether a 202 Accepted with a Location header is
                // followed or rejected in PostProcessNewAsync.
                var requestContext = RequestContext.CreateNew(client, context, parameters.Async, request);

                var result = await client.ExecuteAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                return await PostProcessNewAsync(request, result, requestContext).ConfigureAwait(false);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Calls a method
        /// </summary>
        internal static async Task<GetResourceResult> CallMethodAsync(GraphClient client, ObjectBuilderContext context, InvokeMethodRequestParameters parameters)
        {
            try
            {
                var request = RequestBuilder.CreateRequest(parameters, context);

                // The context is built inline because the HTTP verb depends on the parsed URL:
                // functions use GET and every other operation type uses POST.
                var requestContext = new RequestContext
                {
                    Method = request.Url.OperationType == ODataOperationType.Function ? "GET" : "POST",
                    Type = RequestType.Call,
                    Client = client,
                    ObjectBuilderContext = context,
                    Async = parameters.Async
                };

                var result = await client.ExecuteAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                // A 202 response may lead here to a follow-up GET on the Location header, as in
                // PostProcessCall.
                return await PostProcessCall(request, result, requestContext);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Executes batched requests
        /// </summary>
        internal static async Task<BatchResponse[]> ExecuteBatchAsync(GraphClient client, ObjectBuilderContext context, BatchRequestParameters parameters)
        {
            // Checked before the try block, so this error reaches the caller directly instead of
            // being wrapped.
            if (parameters.InnerRequests.Count == 0)
                throw new CGraphCmdletException(Strings.NoBatchRequestsToExecuteError, (int)HttpStatusCode.InternalServerError);

            try
            {
                var requestContext = RequestContext.CreateBatch(client, context);
                // The cast assumes RequestBuilder returns a GraphBatchRequest for batch
                // parameters, because ExecuteBatchAsync on the client needs that type.
                var request = (GraphBatchRequest)RequestBuilder.CreateRequest(parameters, context);
                var result = await client.ExecuteBatchAsync(requestContext.Method, request
                    ).ConfigureAwait(false);

                // Parameters are passed through so each inner response can be matched to its
                // source request by Id.
                return await PostProcessBatchAsync(request, result, requestContext, client, context, parameters);
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, HttpStatusCode.InternalServerError, e.Message, e), (int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Dispatches batch inner responses to the per-type post-processors. Delete yields null, so
        /// callers must allow a null result; any other type, including a batch, throws
        /// NotSupportedException.
        /// </summary>
        private static async Task<GetResourceResult> PostProcessAsync(RequestType type, GraphRequest request, GraphResponse response, RequestContext context)
        {            
            switch (type)
            {
                case RequestType.Get:
                    return PostProcessGet(request, response, context);

                case RequestType.Next:
                    return PostProcessNext(request, response, context);

                case RequestType.Set:
                    return await PostProcessSetAsync(request, response, context);

                case RequestType.Delete:
                    PostProcessDelete(request, response, context);
                    break;

                case RequestType.New:
                    return await PostProcessNewAsync(request, response, context);

                case RequestType.Call:
                    return await PostProcessCall(request, response, context);

                default:
                    throw new NotSupportedException();
            }
            return null;
        }

        /// <summary>
        /// Throws on an error status. Otherwise it returns a binary body as a single-element array
        /// of raw bytes, a primitive URL as a CLR value result, and anything else as resources
        /// built from the body.
        /// </summary>
        private static GetResourceResult PostProcessGet(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                // The message is built from status code, error message and raw error text; content
                // may be null, so both reads are null-conditional.
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            if (response.IsBinary)
            {
                return new GetResourceResult(new [] { response.RawBodyBytes });
            }

            var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);

            if (request.Url.IsPrimitive)
            {
                // Primitive URLs, such as a single property or count, are read as plain content
                // rather than as resource JSON.
                return objectBuilder.BuildClrResult(context.ObjectBuilderContext, request.Url, response.GetPrimitiveContent());
            }

            return objectBuilder.BuildResourceResult(context.ObjectBuilderContext, request.Url, response.GetResourceContent());
        }

        /// <summary>
        /// Builds the next page's result against a URL parsed from the link itself, so the object
        /// builder sees the collection the page belongs to.
        /// </summary>
        private static GetResourceResult PostProcessNext(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);

            // An absolute link that starts with the client endpoint, compared case-insensitively,
            // is cut to the part after the endpoint before parsing; e.g. endpoint text E followed
            // by "users?$skiptoken=2" parses as "users?$skiptoken=2". Other links are parsed
            // unchanged.
            var url = ODataUrl.Parse(
                context.NextLink.StartsWith(context.Client.Endpoint.ToString(), StringComparison.OrdinalIgnoreCase) ? context.NextLink.Substring(context.Client.Endpoint.ToString().Length) : context.NextLink,
                context.ObjectBuilderContext.Schema.ODataSchema, out var _);

            return objectBuilder.BuildResourceResult(context.ObjectBuilderContext, url, response.GetResourceContent());
        }

        /// <summary>
        /// Choice of result for an update, in order: 201 Created builds from the body; a known
        /// result type without the get-after-set flag builds from the body; 204 No Content returns
        /// an empty result; any other success re-reads the resource with a GET.
        /// </summary>
        private static async Task<GetResourceResult> PostProcessSetAsync(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            // A 201 response carries the created resource, so its body is used before any
            // capability check.
            if (response.HttpStatusCode == HttpStatusCode.Created)
            {
                var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);  
                return objectBuilder.BuildResourceResult(context.ObjectBuilderContext, request.Url, response.GetResourceContent());                              
            }

            // The result type may be null; then the capability check is skipped and the 204 or
            // re-read branches decide.
            var resultType = request.Url.ODataResultType;

            // If the result type lacks the get-after-set capability, the body is built directly
            // and no re-read is issued.
            if (!(resultType is null) && (resultType.CapabilityFlags & CapabilityFlags.CGraphGetOnPostSetSupported) != CapabilityFlags.CGraphGetOnPostSetSupported)
            {
                var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);
                return objectBuilder.BuildResourceResult(context.ObjectBuilderContext, request.Url, response.GetResourceContent());
            }

            // Reached only when the type is null or has the flag, so a 204 from a type without the
            // flag still goes through the body builder above.
            if (response.HttpStatusCode == HttpStatusCode.NoContent)
            {
                return new GetResourceResult(new object[] { });
            }

            // Redirect UPDATE results to GET to return something to the user
            var pars = new GetResourceRequestParameters
            {
                ODataPath = request.Path,
                IsValueRequest = request.Url.Suffix == ODataUrlSuffix.Value,
            };

            // The re-read uses the same OData path and keeps a $value suffix as a value request,
            // so the caller gets the stored state after the update.
            return await GetResourceAsync(context.Client, context.ObjectBuilderContext,
                pars).ConfigureAwait(false);
        }

        /// <summary>
        /// A delete returns nothing; only the status is checked.
        /// </summary>
        private static void PostProcessDelete(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }
        }

        private static async Task<GetResourceResult> PostProcessNewAsync(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            // 202 Accepted means a long-running operation: the Location header, when present,
            // points at the operation to poll.
            if (response.HttpStatusCode == HttpStatusCode.Accepted)
            {
                var location = response.Headers.Get("Location");
                // Without the Async switch, an accepted operation with a Location is reported as
                // an error naming that location, not followed.
                if (!context.Async && !string.IsNullOrWhiteSpace(location))
                {
                    throw new CGraphCmdletException(string.Format(Strings.AsyncOperationParameterNotSpecifiedError, location), (int)HttpStatusCode.InternalServerError);
                }

                if (string.IsNullOrWhiteSpace(location))
                {
                    // Accepted with no Location gives an empty result, whether or not Async was
                    // set.
                    return new GetResourceResult(Array.Empty<Resource>());
                }
                else
                {
                    // The Location value is passed as ResourceType, so the follow-up GET targets
                    // the operation it names.
                    var pars = new GetResourceRequestParameters
                    {
                        ResourceType = location
                    };

                    return await GetResourceAsync(context.Client, context.ObjectBuilderContext,
                        pars).ConfigureAwait(false);
                }
            }
            else
            {
                // Any other success status, such as 200 or 201, builds the created resource from
                // the body.
                var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);
                return objectBuilder.BuildResourceResult(context.ObjectBuilderContext, request.Url, response.GetResourceContent());
            }
        }

        /// <summary>
        /// Follows the same 202 Accepted rules as PostProcessNewAsync; for other statuses a
        /// primitive URL gives a CLR value, and anything else is built as a method result.
        /// </summary>
        private static async Task<GetResourceResult> PostProcessCall(GraphRequest request, GraphResponse response, RequestContext context)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            if (response.HttpStatusCode == HttpStatusCode.Accepted)
            {
                var location = response.Headers.Get("Location");
                if (!context.Async && !string.IsNullOrWhiteSpace(location))
                {
                    throw new CGraphCmdletException(string.Format(Strings.AsyncOperationParameterNotSpecifiedError, location), (int)HttpStatusCode.InternalServerError);
                }

                if (string.IsNullOrWhiteSpace(location))
                {
                    return new GetResourceResult(Array.Empty<Resource>());
                }
                else
                {
                    var pars = new GetResourceRequestParameters
                    {
                        ResourceType = location
                    };

                    return await GetResourceAsync(context.Client, context.ObjectBuilderContext,
                        pars).ConfigureAwait(false);
                }
            }
            else
            {
                var objectBuilder = ResultBuilderFactory.GetObjectBuilder(GlobalConfiguration.ResourceObjectType);

                if (request.Url.IsPrimitive)
                {
                    return objectBuilder.BuildClrResult(context.ObjectBuilderContext, request.Url, response.GetPrimitiveContent());
                }

                // BuildMethodResult is used rather than BuildResourceResult, so the builder can
                // treat operation return values apart from plain resources.
                return objectBuilder.BuildMethodResult(context.ObjectBuilderContext, request.Url, response.GetResourceContent());
            }
        }

        /// <summary>
        /// Turns the one batch response into one BatchResponse per inner response, in the order the
        /// service returned them. A failure of one inner item is recorded on that item and does not
        /// stop the others.
        /// </summary>
        private static async Task<BatchResponse[]> PostProcessBatchAsync(GraphRequest request, GraphResponse response, RequestContext context,
            GraphClient client, ObjectBuilderContext builderContext, BatchRequestParameters parameters)
        {
            if (!response.IsSuccess)
            {
                var content = response.GetErrorContent();
                throw new CGraphCmdletException(string.Format(Strings.GraphRequestError, response.HttpStatusCode, content?.Message, content?.RawValue), (int)response.HttpStatusCode);
            }

            // The whole batch succeeding at HTTP level does not mean each inner call did; each
            // inner response is checked by its own post-processor below.
            var responseContent = response.GetBatchContent();

            if (responseContent is null)
                throw new CGraphCmdletException(Strings.NoContentError, (int)HttpStatusCode.InternalServerError);

            var responses = new System.Collections.Generic.List<BatchResponse>();

            foreach (var innerResponse in responseContent.Repsonses)
            {
                // Status takes its default value when the inner response has none.
                var batchResponse = new BatchResponse
                {
                    Id = innerResponse.Id,
                    Status = innerResponse.Status.GetValueOrDefault(),
                };
                // Added before processing so that an item whose processing throws still appears in
                // the output, marked as an error.
                responses.Add(batchResponse);

                try
                {
                    // Inner requests are matched by Id; with duplicate Ids the first match wins,
                    // and a response with no matching request is recorded as an error.
                    var innerRequest = parameters.InnerRequests.FirstOrDefault(o => o.Id == innerResponse.Id);
                    if (innerRequest is null)
                        throw new InvalidOperationException(string.Format(Strings.SourceRequestNotFoundError, innerResponse.Id));

                    var requestContext = RequestContext.Create(innerRequest.Type, client, builderContext, innerRequest.Parameters, innerRequest.Request, null);
                    // Post-processing can itself send requests, for example the re-read after an
                    // update or the GET on an accepted Location.
                    var r = await PostProcessAsync(innerRequest.Type, innerRequest.Request, innerResponse.GraphResponse, requestContext);

                    // Delete gives null, so Result stays unset for deletes and only the status is
                    // reported.
                    if (r is GetResourceResult result)
                    {
                        // The result is wrapped as a paged enumerable. Its first page is the
                        // result already built, later pages are fetched with GetNextResourceAsync
                        // using the batch parameters' header options, and the limit is MaxResults
                        // for get requests or -1 for other types.
                        batchResponse.Result = new GetGraphResourceEnumerable(
                            (innerRequest.Parameters as GetResourceRequestParameters)?.MaxResults ?? -1,
                            () => Task.FromResult(result),
                            o => GetNextResourceAsync(client, builderContext, parameters, o.NextLink),
                            ResourceProcessingHelper.PostProcess);
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including an error status from the inner post-processor, is
                    // stored here rather than thrown, so the remaining inner responses are still
                    // processed.
                    batchResponse.Error = e;
                    batchResponse.IsError = true;
                }
            }

            return responses.ToArray();
        }
    }
}
