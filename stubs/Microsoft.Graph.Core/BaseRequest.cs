// Stand-in for Microsoft.Graph.Core 2.x (not served here): one Graph request (URL, query and header options,
// method, content type) that authenticates through the client's provider, sends through its HTTP provider and
// reads the answer with the provider's serializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class BaseRequest
    {
        /// <param name="isStreamRequest">Accepted in the form the callers use; the stand-in does not read it.</param>
        public BaseRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options = null,
            bool isStreamRequest = false)
        {
            Client = client;
            Method = HttpMethods.GET;
            Headers = new List<HeaderOption>();
            QueryOptions = new List<QueryOption>();

            RequestUrl = requestUrl;
            if (options != null)
            {
                foreach (var option in options)
                {
                    if (option is HeaderOption header) Headers.Add(header);
                    else if (option is QueryOption query) QueryOptions.Add(query);
                }
            }
        }

        public IBaseClient Client { get; private set; }

        public string RequestUrl { get; set; }

        public string ContentType { get; set; }

        public HttpMethods Method { get; set; }

        public IList<HeaderOption> Headers { get; private set; }

        public IList<QueryOption> QueryOptions { get; private set; }

        public async Task SendAsync(object serializableObject, CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using (await SendRequestAsync(serializableObject, cancellationToken, completionOption))
            {
            }
        }

        public async Task<T> SendAsync<T>(object serializableObject, CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using (var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption))
            {
                if (response.Content == null)
                    return default;
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    return Client.HttpProvider.Serializer.DeserializeObject<T>(stream);
                }
            }
        }

        public async Task<Stream> SendStreamRequestAsync(object serializableObject, CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            var response = await SendRequestAsync(serializableObject, cancellationToken, completionOption);
            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<HttpResponseMessage> SendRequestAsync(object serializableObject,
            CancellationToken cancellationToken,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            using (var request = GetHttpRequestMessage())
            {
                if (serializableObject != null)
                {
                    if (serializableObject is HttpContent content)
                    {
                        request.Content = content;
                    }
                    else if (serializableObject is Stream stream)
                    {
                        request.Content = new StreamContent(stream);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    }
                    else
                    {
                        request.Content = new StringContent(Client.HttpProvider.Serializer.SerializeObject(serializableObject));
                        if (!string.IsNullOrEmpty(ContentType))
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
                    }
                }

                if (Client.AuthenticationProvider != null)
                    await Client.AuthenticationProvider.AuthenticateRequestAsync(request);
                return await Client.HttpProvider.SendAsync(request, completionOption, cancellationToken);
            }
        }

        public HttpRequestMessage GetHttpRequestMessage()
        {
            var request = new HttpRequestMessage(new HttpMethod(Method.ToString()), BuildRequestUrl());
            foreach (var header in Headers)
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            return request;
        }

        private string BuildRequestUrl()
        {
            // A URL that already holds a query (a next or delta link) keeps it; the options are appended.
            if (QueryOptions.Count == 0)
                return RequestUrl;
            return RequestUrl + (RequestUrl.Contains('?') ? "&" : "?") + string.Join("&",
                QueryOptions.Select(option => option.Name + "=" + option.Value));
        }
    }
}
