using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Client object used to make requests to query the Graph API
    /// </summary>
    public sealed class GraphClient
    {
        private readonly IHttpClient _httpClient;

        /// <summary>
        /// Constructor for the GraphServiceClient object
        /// </summary>
        /// <param name="endpoint">Endpoint of the Graph API to use for this instance of the GraphServiceClient</param>
        /// <param name="httpClient">HttpClient to be used to make requests</param>
        public GraphClient(Uri endpoint, IHttpClient httpClient)
        {
            Common.ExceptionHelper.CheckArgumentNotNull(endpoint, "endpoint");
            Common.ExceptionHelper.CheckArgumentNotNull(httpClient, "httpClient");

            this.Endpoint = endpoint;
            this._httpClient = httpClient;
        }

        /// <summary>
        /// Gets the Endpoint URI
        /// </summary>
        public Uri Endpoint { get; private set; }

        /// <summary>
        /// Executes an HTTP request given the specified method, request and arguments
        /// </summary>
        /// <param name="method"></param>
        /// <param name="request"></param>
        /// <returns>Task object that represents the async request</returns>
        public async Task<GraphResponse> ExecuteAsync(string method, GraphRequest request)
        {
            ExceptionHelper.CheckArgumentNotNull(method, "method");
            ExceptionHelper.CheckArgumentNotNull(request, "request");
            HttpRequest httpRequest;

            // A byte array body is sent as-is as an octet stream; anything else is serialized to
            // JSON.
            object content = request.GetContent();
            if (content is byte[])
            {
                httpRequest = new HttpOctetStreamRequest
                {
                    BaseUri = Endpoint.AppendPath(request.Url.Path),
                    Method = new System.Net.Http.HttpMethod(method),
                    Content = content as byte[],
                    ContentType = "application/octet-stream"
                };
            }
            else
            {
                string stringContent = BuildJsonRequestContent(content);

                httpRequest = new HttpStringContentRequest
                {
                    BaseUri = Endpoint.AppendPath(request.Url.Path),
                    Method = new System.Net.Http.HttpMethod(method),
                    Content = stringContent,
                };

                // Content-Type is set only when there is a body, so null content sends no JSON
                // header.
                if (stringContent != null)
                {
                    httpRequest.ContentType = "application/json";
                }
            }

            // Assigning through the indexer lets a later header replace an earlier one with the
            // same key.
            foreach (var header in request.Headers)
            {
                httpRequest.Headers[header.Key] = header.Value;
            }

            foreach (var query in request.Query)
            {
                httpRequest.Query[query.Key] = query.Value;
            }

            // Tells the HTTP client to keep the body as bytes; only then are RawBodyBytes and
            // IsBinary filled.
            bool isStreamResponse = request.HasStreamResponse;

            // ConfigureAwait(false) avoids resuming on the caller's synchronization context, which
            // helps prevent deadlocks when callers block on the task.
            HttpResponse httpResponse = await this._httpClient.SendAsync(httpRequest, false, isStreamResponse).ConfigureAwait(false);

            return new GraphResponse
            {
                HttpStatusCode = httpResponse.HttpStatusCode,
                RawBody = httpResponse.Body,
                RawBodyBytes = httpResponse.BinaryBody,
                IsBinary = httpResponse.IsBinaryStream,
                Headers = { httpResponse.Headers }
            };
        }

        /// <summary>
        /// Executes an http nextlink request given the specified method and nextlink
        /// </summary>
        /// <param name="method">The method to use in the request.</param>
        /// <param name="nextLink">The nextlink from a previous collection request.</param>
        /// <param name="headers">Option headers to use in the request.</param>
        /// <returns>A response to the request from the service.</returns>
        public async Task<GraphResponse> ExecuteNextAsync(string method, string nextLink, Microsoft.Graph.HeaderOption[] headers)
        {
            ExceptionHelper.CheckArgumentNotNull(method, "method");
            ExceptionHelper.CheckArgumentNotNull(nextLink, "nextLink");

            // The next link is already an absolute URL with its query, so neither Endpoint nor
            // extra query parameters are applied.
            var httpRequest =
                new HttpStringContentRequest
                {
                    BaseUri = new Uri(nextLink),
                    Method = new System.Net.Http.HttpMethod(method)
                };

            // Headers are optional; a null array sends none.
            if (null != headers)
            {
                foreach (var header in headers)
                {
                    httpRequest.Headers[header.Name] = header.Value;
                }
            }

            HttpResponse httpResponse = await this._httpClient.SendAsync(httpRequest, false, false).ConfigureAwait(false);

            return new GraphResponse
            {
                HttpStatusCode = httpResponse.HttpStatusCode,
                RawBody = httpResponse.Body,
                Headers = { httpResponse.Headers }
            };
        }

        /// <summary>
        /// Excutes an HTTP batch request; separated from other execute methods because of declaration specified in the REST API
        /// </summary>
        /// <param name="method">HTTP method to use in the request</param>
        /// <param name="request">The request object to be executed</param>
        /// <returns>A task object that represents the response of the batch request</returns>
        public async Task<GraphResponse> ExecuteBatchAsync(string method, GraphBatchRequest request)
        {
            // Kept separate from ExecuteAsync because GraphBatchRequest.GetContent builds the
            // whole batch envelope, which is always JSON, never a byte payload.
            ExceptionHelper.CheckArgumentNotNull(method, "method");
            ExceptionHelper.CheckArgumentNotNull(request, "request");

            var httpRequest = new HttpStringContentRequest
            {
                BaseUri = Endpoint.AppendPath(request.Url.Path),
                Method = new System.Net.Http.HttpMethod(method)
            };

            httpRequest.Content = BuildJsonRequestContent(request.GetContent());

            if (httpRequest.Content != null)
            {
                httpRequest.ContentType = "application/json";
            }

            foreach (var header in request.Headers)
            {
                httpRequest.Headers[header.Key] = header.Value;
            }

            foreach (var query in request.Query)
            {
                httpRequest.Query[query.Key] = query.Value;
            }

            HttpResponse httpResponse = await this._httpClient.SendAsync(httpRequest, false, false).ConfigureAwait(false);

            return new GraphResponse
            {
                HttpStatusCode = httpResponse.HttpStatusCode,
                RawBody = httpResponse.Body,
                Headers = { httpResponse.Headers }
            };
        }

        /// <summary>
        /// Returns null for null content so no body and no content type are sent.
        /// </summary>
        private static string BuildJsonRequestContent(object content)
        {
            if (content == null)
            {
                return null;
            }
            
            return JsonUtils.SerializeJson(content);
        }
    }
}
