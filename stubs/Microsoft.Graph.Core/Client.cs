// Stand-in for Microsoft.Graph.Core 2.x (not served here): the client base, its authentication callback, the
// serializer contract and the HTTP provider, which sends each request over System.Net.Http and turns a failed
// answer into a ServiceException carrying the Graph error body.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate == null
                ? Task.CompletedTask
                : AuthenticateRequestAsyncDelegate(request);
        }
    }

    public interface ISerializer
    {
        T DeserializeObject<T>(Stream stream);

        T DeserializeObject<T>(string inputString);

        string SerializeObject(object serializeableObject);
    }

    public interface IHttpProvider : IDisposable
    {
        ISerializer Serializer { get; }

        TimeSpan OverallTimeout { get; set; }

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption,
            CancellationToken cancellationToken);
    }

    public class HttpProvider : IHttpProvider
    {
        private readonly HttpClient httpClient;

        public HttpProvider(ISerializer serializer = null)
            : this(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate }, true, serializer)
        {
        }

        public HttpProvider(HttpMessageHandler httpMessageHandler, bool disposeHandler, ISerializer serializer)
        {
            Serializer = serializer;
            httpClient = new HttpClient(httpMessageHandler, disposeHandler);
        }

        public ISerializer Serializer { get; private set; }

        public TimeSpan OverallTimeout
        {
            get { return httpClient.Timeout; }
            set { httpClient.Timeout = value; }
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await httpClient.SendAsync(request, completionOption, cancellationToken);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ServiceException(new Error { Code = "timeout", Message = "The request timed out." },
                    exception);
            }
            catch (HttpRequestException exception)
            {
                throw new ServiceException(
                    new Error { Code = "generalException", Message = "An error occurred sending the request." },
                    exception);
            }

            if (response.IsSuccessStatusCode)
                return response;

            using (response)
            {
                var rawBody = response.Content == null ? null : await response.Content.ReadAsStringAsync();
                ErrorResponse errorResponse = null;
                try
                {
                    if (!string.IsNullOrEmpty(rawBody) && Serializer != null)
                    {
                        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(rawBody));
                        errorResponse = Serializer.DeserializeObject<ErrorResponse>(stream);
                    }
                }
                catch (Exception)
                {
                    // The body is no Graph error; the generic error below is used.
                }

                var error = errorResponse?.Error ?? new Error
                {
                    Code = "generalException",
                    Message = "Unexpected exception returned from the service."
                };
                throw new ServiceException(error, response.Headers, response.StatusCode, rawBody);
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }

    public interface IBaseClient
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        string BaseUrl { get; }

        IHttpProvider HttpProvider { get; }
    }

    public class BaseClient : IBaseClient
    {
        public BaseClient(string baseUrl, IAuthenticationProvider authenticationProvider,
            IHttpProvider httpProvider = null)
        {
            BaseUrl = baseUrl?.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = httpProvider ?? new HttpProvider();
        }

        public IAuthenticationProvider AuthenticationProvider { get; set; }

        public string BaseUrl { get; set; }

        public IHttpProvider HttpProvider { get; private set; }
    }
}
