/*
 * Sends Microsoft Graph requests for one endpoint through the Graph SDK's BaseClient, and records
 * each public operation in a performance counter keyed by endpoint and path. Public methods pick
 * an HTTP verb and result shape, then pass through the private Send helpers into BuildRequest.
 * BuildRequest resolves the path against BaseUrl and appends the endpoint's built-in query
 * options. Every network call runs inside requestCaller.ExecuteAsync with the endpoint, token and
 * path. Header dictionaries become SDK header options, and query options marked as delta or
 * advanced search change the URL or add options instead of being sent as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Flurl;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.Graph;
using Microsoft.OData.Edm;
using Newtonsoft.Json.Linq;
using QueryOption = Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption;

namespace Cyverex.ServiceManager.Office365
{
    public class GraphClient : IGraphClient
    {
        /// <summary>
        /// Built on the endpoint's ApiUrl, but request URLs are composed from BaseUrl in
        /// BuildRequest; this client supplies the HTTP provider and authentication for each
        /// BaseRequest.
        /// </summary>
        private readonly BaseClient inner;
        private readonly ILog logger;
        /// <summary>
        /// Each outgoing call is wrapped by this caller, so any retry, throttling or error handling
        /// it applies covers every request made here.
        /// </summary>
        private readonly IGraphRequestCaller requestCaller;
        private readonly IPerfCounterService perfCounterService;

        public GraphClient(
            ILog logger,
            IPerfCounterService perfCounterService,
            AuthenticateRequestAsyncDelegate authenticationDelegate,
            GraphEndpoint endpoint,
            string? extraBaseUrl,
            IGraphRequestCaller requestCaller,
            IHttpProvider httpProvider)
        {
            this.logger = logger;
            this.requestCaller = requestCaller;
            this.perfCounterService = perfCounterService;
            Endpoint = endpoint;
            // Flurl joins the parts with a single slash: an ApiUrl ending in "/v1.0" and an
            // extraBaseUrl of "x" give ".../v1.0/x", which becomes the root of every relative
            // path.
            BaseUrl = Url.Combine(endpoint.ApiUrl, extraBaseUrl).ToString();
            inner = new BaseClient(endpoint.ApiUrl, new DelegateAuthenticationProvider(authenticationDelegate),
                httpProvider);
        }

        public string BaseUrl { get; }
        public GraphEndpoint Endpoint { get; }

        /// <summary>
        /// Reads and writes the timeout of the HTTP provider passed to the constructor, so a change
        /// applies to every request sent through that provider.
        /// </summary>
        public TimeSpan OverallTimeout
        {
            get { return inner.HttpProvider.OverallTimeout; }
            set { inner.HttpProvider.OverallTimeout = value; }
        }

        /// <summary>
        /// Counts the returned items only when the response has a non-empty Values array; a null
        /// response is returned unchanged and counts nothing.
        /// </summary>
        public async Task<GraphSearchResponse<T>> GetEntitiesAsync<T>(string relativePath,
            IEnumerable<QueryOption> options, IDictionary<string, StringValues>? headers = default,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(relativePath, requestType.search))
            {
                var result =
                    await this.SendGetAsync<GraphSearchResponse<T>>(relativePath, options, headers, token);
                if (result?.Values is {Length: > 0})
                    counter.AddProcessedItems(result.Values.Count());
                return result;
            }
        }

        /// <summary>
        /// A non-null deserialized entity counts as one processed item; a null result is returned
        /// without counting.
        /// </summary>
        public async Task<T> GetEntityAsync<T>(string relativePath, IEnumerable<QueryOption> options,
            IDictionary<string, StringValues>? headers = default, CancellationToken token = default)
        {
            using (var counter = CreateCounter(relativePath, requestType.@get))
            {
                var result = await this.SendGetAsync<T>(relativePath, options, headers, token);
                if (result != null) counter.AddProcessedItems(1);
                return result;
            }
        }

        /// <summary>
        /// Unlike the other public calls, this one creates no performance counter and returns the
        /// raw response without disposing it, leaving status and body handling to the caller.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsync(string path, IEnumerable<QueryOption> options,
            IDictionary<string, StringValues>? headers, CancellationToken token)
        {
            var request = BuildGetRequest(path, options, headers);
            return await requestCaller.ExecuteAsync(() => request.SendRequestAsync(null, token), Endpoint, token,
                path);
        }

        /// <summary>
        /// Chooses the result shape from the EDM return type. A single structured value is read as
        /// a JObject and passed to resultConverter. A structured collection is read as a search
        /// response and every element is converted into an array. Anything else, including a null
        /// returnType, is deserialized as a plain object. Items are counted only when the element
        /// type is an entity.
        /// </summary>
        public async Task<object?> CallFunctionAsync(string relativePath, IEdmTypeReference? returnType,
            Func<object, GraphObject?>? resultConverter, IEnumerable<QueryOption> options,
            IDictionary<string, StringValues>? headers = default, CancellationToken token = default)
        {
            using (var counter = CreateCounter(relativePath, requestType.operation))
            {
                object? result = default;
                if (returnType?.Definition.AsElementType() is IEdmStructuredType &&
                    !returnType.IsCollection())
                {
                    // If resultConverter is null, the raw JObject stays as the result. The
                    // collection branch below returns null in the same case.
                    result = await this.SendGetAsync<JObject>(relativePath, options, headers, token);
                    if (result != null && resultConverter != null)
                    {
                        result = resultConverter(result);
                        if (returnType.IsEntity()) counter.AddProcessedItems(1);
                    }
                }
                else if (returnType?.Definition.AsElementType() is IEdmStructuredType &&
                         returnType.IsCollection())
                {
                    var t = await this.SendGetAsync<GraphSearchResponse<JObject>>(relativePath, options, headers,
                        token);
                    if (t?.Values != null && resultConverter != null)
                    {
                        result = t.Values.Select(item => resultConverter(item)).ToArray();
                        if (returnType.Definition.AsElementType() is IEdmEntityType)
                            counter.AddProcessedItems(t.Values.Length);
                    }
                }
                else
                {
                    result = await this.SendGetAsync<object>(relativePath, options, headers, token);
                }

                return result;
            }
        }

        /// <summary>
        /// The path is used exactly as given, bypassing BuildRequest, so neither BaseUrl nor the
        /// endpoint's built-in query options are applied. Without headers, AddHeaderOptions passes
        /// the null through, and the request carries no options.
        /// </summary>
        public async Task<GraphSearchResponse<T>> GetEntitiesAbsoluteAsync<T>(string absolutePath,
            IDictionary<string, StringValues> headers = null, CancellationToken token = default)
        {
            using (var counter = CreateCounter(absolutePath, requestType.search))
            {
                var request = new BaseRequest(absolutePath, inner, AddHeaderOptions(null, headers), false);
                var result = await requestCaller.ExecuteAsync(
                    () => request.SendAsync<GraphSearchResponse<T>>(null, token), Endpoint, token,
                    absolutePath);
                if (result?.Values is {Length: > 0})
                    counter.AddProcessedItems(result.Values.Count());
                return result;
            }
        }

        /// <summary>
        /// The counter is incremented only after the POST completes; if SendPostAsync throws, the
        /// counter is still disposed but records no item.
        /// </summary>
        public async Task PostAsync(string path, object data, IDictionary<string, StringValues> headers = null,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.create))
            {
                await this.SendPostAsync(path, data, headers, token);
                counter.AddProcessedItems(1);
            }
        }

        public async Task LinkAsync(string leftPath, string rightPath, bool multiValuedTarget,
            IDictionary<string, StringValues>? headers = default, CancellationToken token = default)
        {
            using (var counter = CreateCounter(leftPath, requestType.modify))
            {
                var data = new Dictionary<string, object> {{"@odata.id", Url.Combine(BaseUrl, rightPath)}};
                if (multiValuedTarget) await this.SendPostAsync(leftPath, data, headers, token);
                else await this.SendPutAsync(leftPath, data, headers, token);
                counter.AddProcessedItems(1);
            }
        }

        public async Task<T> CreateAsync<T>(string path, object data, bool multiValuedTarget,
            IDictionary<string, StringValues> headers = default, CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.create))
            {
                var result = default(T);
                // The POST branch returns directly, so only the PUT branch reaches
                // AddProcessedItems.
                if (multiValuedTarget) return await this.SendPostAsync<T>(path, data, headers, token);
                result = await this.SendPutAsync<T>(path.ToString(), data, headers, token);
                counter.AddProcessedItems(1);
                return result;
            }
        }

        /// <summary>
        /// Follows the same return-type branching as CallFunctionAsync but sends a POST with data
        /// as the body. A non-structured return type yields the deserialized object. A null
        /// returnType sends the request without reading a typed result and returns null.
        /// </summary>
        public async Task<object?> CallActionAsync(string path, object data, IEdmTypeReference? returnType,
            Func<object, GraphObject?>? resultConverter, IDictionary<string, StringValues>? headers = default,
            CancellationToken token = default)
        {
            object result = null;
            using (var counter = CreateCounter(path, requestType.operation))
            {
                if (returnType?.Definition.AsElementType() is IEdmStructuredType &&
                    !returnType.IsCollection())
                {
                    var r = await this.SendPostAsync<JObject>(path, data, headers, token);
                    if (r != null && resultConverter != null)
                    {
                        result = resultConverter(r);
                        if (returnType.IsEntity()) counter.AddProcessedItems(1);
                    }
                }
                else if (returnType?.Definition.AsElementType() is IEdmStructuredType &&
                         returnType.IsCollection())
                {
                    var t = await this.SendPostAsync<GraphSearchResponse<JObject>>(path, data, headers, token);
                    if (t?.Values != null && resultConverter != null)
                    {
                        result = t.Values.Select(item => resultConverter(item)).ToArray();
                        if (returnType.Definition.AsElementType() is IEdmEntityType)
                            counter.AddProcessedItems(t.Values.Length);
                    }
                }
                else if (returnType != null)
                {
                    result = await this.SendPostAsync<object>(path, data, headers, token);
                }
                else
                {
                    await this.SendPostAsync(path, data, headers, token);
                }

                return result;
            }
        }

        /// <summary>
        /// Records the operation in a counter but adds no processed items, whatever the response
        /// holds.
        /// </summary>
        public async Task<T> CallActionAsync<T>(string path, object data,
            IDictionary<string, StringValues>? headers = default,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.operation))
            {
                return await this.SendPostAsync<T>(path, data, headers, token);
            }
        }

        public async Task<T> CallActionAbsoluteAsync<T>(string path, object data,
            IDictionary<string, StringValues>? headers = default,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.operation))
            {
                // Passing false makes BuildRequest use path verbatim instead of combining it with
                // BaseUrl; the endpoint's built-in query options are still appended.
                return await this.SendPostAsync<T>(path, data, headers, token, false);
            }
        }

        public async Task<MsGraphBatchResponse> BatchRequestAsync(MsGraphBatchRequest batchRequest,
            IDictionary<string, StringValues>? headers = default, CancellationToken token = default)
        {
            // Combined with BaseUrl in BuildRequest, so the batch is posted to the "$batch"
            // segment under the client's base URL.
            const string path = "$batch";
            using (var counter = CreateCounter(path, requestType.batch))
            {
                var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.POST);
                var baseResponse = await requestCaller.ExecuteAsync(
                    () => request.SendRequestAsync(batchRequest, token), Endpoint, token, path);
                // Reads the raw response into individual sub-responses; the counter then records
                // one item per sub-response.
                var parser = new BatchResponseParser(logger);
                var result = await parser.ParseAsync(baseResponse);
                if (result.Responses != null) counter.AddProcessedItems(result.Responses.Count());
                return result;
            }
        }

        public async Task<T> PatchAsync<T>(string path, object data, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.modify))
            {
                // Built inline instead of through a Send helper, but it follows the same pattern:
                // JSON content type, body sent as data, result deserialized to T.
                var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.PATCH);
                var result = await requestCaller.ExecuteAsync(
                    () => request.SendAsync<T>(data, token, HttpCompletionOption.ResponseContentRead), Endpoint,
                    token, path);
                counter.AddProcessedItems(1);
                return result;
            }
        }

        public async Task<T> PutAsync<T>(string path, object data, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.modify))
            {
                var result = await this.SendPutAsync<T>(path, data, headers, token);
                counter.AddProcessedItems(1);
                return result;
            }
        }

        public async Task DeleteAsync(string path, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.delete))
            {
                await this.SendDeleteAsync(path, headers, token);
                counter.AddProcessedItems(1);
            }
        }

        public async Task UnLinkAsync(string path, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            using (var counter = CreateCounter(path, requestType.modify))
            {
                await this.SendDeleteAsync(path, headers, token);
                counter.AddProcessedItems(1);
            }
        }

        /// <summary>
        /// No content type is set because no body is sent. The counter records one item and the
        /// stream's byte length.
        /// </summary>
        public async Task<Stream?> GetStreamAsync(string path, IDictionary<string, StringValues> headers,
            CancellationToken token)
        {
            using (var counter = CreateCounter(path, requestType.stream))
            {
                var request = BuildRequest(path, ConvertHeaders(headers), null, HttpMethods.GET);
                var response = await requestCaller.ExecuteAsync(
                    () => request.SendStreamRequestAsync(null, token), Endpoint, token, path);
                // Length throws on streams that cannot seek; the failure is only logged, so the
                // caller still receives the stream.
                try
                {
                    if (response != null)
                    {
                        counter.AddProcessedItems(1);
                        counter.AddProcessedBytes(response.Length);
                    }
                }
                catch (Exception exception)
                {
                    logger.Warn($"Failed to get stream length. Path: {path}", exception);
                }

                return response;
            }
        }

        private async Task<T> SendGetAsync<T>(string path, IEnumerable<QueryOption> options,
            IDictionary<string, StringValues> headers = null,
            CancellationToken token = default)
        {
            // ResponseContentRead buffers the whole body before deserializing to T.
            var request = BuildGetRequest(path, options, headers);
            return await requestCaller.ExecuteAsync(
                () => request.SendAsync<T>(null, token, HttpCompletionOption.ResponseContentRead), Endpoint, token,
                path);
        }

        /// <summary>
        /// Turns provider query options into SDK options. Delta and advanced-search options are
        /// never sent as query parameters. An active delta option appends "delta" to the path. For
        /// example, options $select=id plus an active DeltaOption on "users" give
        /// "users/delta?$select=id". Only the first option of each of these kinds is inspected, and
        /// an inactive one is dropped.
        /// </summary>
        private BaseRequest BuildGetRequest(string path, IEnumerable<QueryOption>? options,
            IDictionary<string, StringValues>? headers = null)
        {
            var opts = new List<Option>();
            if (options != null)
            {
                opts.AddRange(
                    options.Where(item => item is not DeltaOption && item is not AdvSearchOption).Select(
                        item => new Microsoft.Graph.QueryOption(item.Name, item.Value)));
                if (options.FirstOrDefault(c => c is DeltaOption) is DeltaOption deltaOption &&
                    deltaOption.IsTurnedOn)
                    path = Url.Combine(path, "delta");
                if (options.FirstOrDefault(c => c is AdvSearchOption) is AdvSearchOption advSearchOption &&
                    advSearchOption.IsTurnedOn)
                {
                    opts.Add(new Microsoft.Graph.QueryOption("$count", "true"));
                    opts.Add(new HeaderOption("ConsistencyLevel", "Eventual"));
                }
            }

            var hOpts = AddHeaderOptions(opts, headers);
            var request = BuildRequest(path, hOpts, null, HttpMethods.GET);
            return request;
        }

        private async Task<T> SendPostAsync<T>(string path, object data,
            IDictionary<string, StringValues> headers = null,
            CancellationToken token = default, bool relativePath = true)
        {
            // relativePath is forwarded so that absolute callers such as CallActionAbsoluteAsync
            // can skip the BaseUrl prefix.
            var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.POST,
                relativePath);
            return await requestCaller.ExecuteAsync(
                () => request.SendAsync<T>(data, token, HttpCompletionOption.ResponseContentRead), Endpoint, token,
                path);
        }

        private async Task SendPostAsync(string path, object data, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.POST);
            // Untyped overload: the response body is not deserialized, and only the completion of
            // the call is awaited.
            await requestCaller.ExecuteAsync(() => request.SendAsync(data, token, HttpCompletionOption.ResponseContentRead), Endpoint, token, path);
        }

        private async Task<T> SendPutAsync<T>(string path, object data, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.PUT);
            return await requestCaller.ExecuteAsync(
                () => request.SendAsync<T>(data, token, HttpCompletionOption.ResponseContentRead), Endpoint, token,
                path);
        }

        private async Task SendPutAsync(string path, object data, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            var request = BuildRequest(path, ConvertHeaders(headers), "application/json", HttpMethods.PUT);
            await requestCaller.ExecuteAsync(() => request.SendAsync(data, token, HttpCompletionOption.ResponseContentRead), Endpoint, token,
                path);
        }

        private async Task SendDeleteAsync(string path, IDictionary<string, StringValues>? headers = null,
            CancellationToken token = default)
        {
            var request = BuildRequest(path, ConvertHeaders(headers), null, HttpMethods.DELETE);
            // DELETE carries no body or content type; it is used both to delete entities and to
            // remove links.
            await requestCaller.ExecuteAsync(() => request.SendAsync(null, token, HttpCompletionOption.ResponseContentRead), Endpoint, token,
                path);
        }

        /// <summary>
        /// Appends converted headers to the given options and materializes the result into an
        /// array. When headers is null, options is returned unchanged and may be null. When options
        /// is null, only the headers are returned.
        /// </summary>
        private IEnumerable<Option> AddHeaderOptions(IEnumerable<Option> options,
            IDictionary<string, StringValues>? headers)
        {
            if (headers != null)
            {
                var convertHeaders = ConvertHeaders(headers);
                if (options != null)
                {
                    var opts = options.Concat(convertHeaders).ToArray();
                    options = opts;
                }
                else
                {
                    options = convertHeaders;
                }
            }

            return options;
        }

        /// <summary>
        /// Turns the endpoint's configured query options into SDK query options. It returns an
        /// empty array if there are none, so callers can always concatenate the result.
        /// </summary>
        IEnumerable<Option> GetBuiltinOptions()
        {
            if (Endpoint == null || Endpoint.QueryOptions == null || Endpoint.QueryOptions.Count == 0)
                return Array.Empty<Option>();
            return Endpoint.QueryOptions.Select(c => new Microsoft.Graph.QueryOption(c.Key, c.Value)).ToArray();
        }

        private BaseRequest BuildRequest(
            string path,
            IEnumerable<Option>? options,
            string? contentType,
            HttpMethods method,
            bool relativePath = true)
        {
            // Caller options come first and built-in endpoint options follow. With no caller
            // options, only the built-in ones are used.
            if (options == null || !options.Any())
                options = GetBuiltinOptions();
            else
                options = options.Concat(GetBuiltinOptions()).ToArray();

            var request = new BaseRequest(
                relativePath ? Url.Combine(BaseUrl, path) : path,
                inner,
                options,
                false)
            {
                ContentType = contentType,
                Method = method
            };

            return request;
        }

        /// <summary>
        /// Maps a header dictionary to SDK header options. Multiple values of one header are joined
        /// with commas, so x: [a, b] becomes x: "a,b". The result is a lazy sequence and is
        /// re-evaluated each time it is enumerated, as happens in BuildRequest's Any and Concat.
        /// </summary>
        private static IEnumerable<Option> ConvertHeaders(IDictionary<string, StringValues>? headers)
        {
            bool? GetBoolean(StringValues values)
            {
                // Yields a value only for a single entry that parses as a boolean; several values
                // or unparseable text give null.
                if (values.Count == 1 && bool.TryParse(values.First(), out var result))
                    return result;
                return default;
            }

            HeaderOption? Convert(KeyValuePair<string, StringValues> header)
            {
                // The minimalResponse pseudo-header is never sent as it is: "true" becomes Prefer:
                // return=minimal, and any other value drops the header entirely.
                if (header.Key.Is("minimalResponse"))
                {
                    if (GetBoolean(header.Value) == true)
                        return new HeaderOption("Prefer", "return=minimal");
                    return null;
                }

                return new HeaderOption(header.Key, string.Join(",", (string[]) header.Value));
            }

            if (headers == null || !headers.Any())
                return Array.Empty<Option>();
            // Null results from Convert, which come only from a dropped minimalResponse, are
            // filtered out here.
            return headers.Select(Convert).Where(c => c != null);
        }

        /// <summary>
        /// Each counter is classified as outbound and keyed by the endpoint's service type and
        /// resource, falling back to ApiUrl when Resource is null, plus the request path and
        /// operation kind. Callers dispose it through using blocks around the request.
        /// </summary>
        private IPerfCounter CreateCounter(string path, requestType opType)
        {
            var targetType = Endpoint.ServiceType.ToPerfCounterType();
            return perfCounterService.Create(
                performanceCounterClassification.outbound,
                targetType,
                Endpoint?.Resource ?? Endpoint.ApiUrl,
                path,
                opType);
        }
    }
}
