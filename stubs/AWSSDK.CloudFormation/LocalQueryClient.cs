// Stand-in helper shared by the AWSSDK CloudFormation, CloudWatch, IdentityManagement and ResourceGroups stand-ins
// (those packages are not served here). It sends each call as an AWS Query form (Action, Version and the request's
// plain properties) to the service URL from the client's config, which points at this machine unless the
// AWS_ENDPOINT_URL setting names another; an unsuccessful answer comes back as the service's exception.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;

namespace Amazon.Runtime.Internal.StandIn
{
    internal static class LocalQueryClient
    {
        public const string DefaultServiceUrl = "http://127.0.0.1:4566";

        static readonly HttpClient Http = new HttpClient();

        public static string ServiceUrl(string configured) =>
            configured ?? Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") ?? DefaultServiceUrl;

        public static async Task<TResponse> SendAsync<TResponse>(string serviceUrl, string version, string action, object request,
            Func<string, string, Exception, Exception> error, CancellationToken cancellationToken)
            where TResponse : AmazonWebServiceResponse, new()
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("Action", action),
                new("Version", version)
            };
            foreach (var property in request.GetType().GetProperties())
            {
                var value = property.GetValue(request);
                if (value == null || value is IEnumerable && value is not string) continue;
                form.Add(new(property.Name, value is DateTime time ? time.ToString("o") : value.ToString()));
            }

            HttpResponseMessage answer;
            try
            {
                answer = await Http.PostAsync(serviceUrl, new FormUrlEncodedContent(form), cancellationToken);
            }
            catch (HttpRequestException e)
            {
                throw error(e.Message, "ServiceUnavailable", e);
            }

            if (!answer.IsSuccessStatusCode)
            {
                throw error(await answer.Content.ReadAsStringAsync(cancellationToken), answer.StatusCode.ToString(), null);
            }

            return new TResponse { HttpStatusCode = answer.StatusCode };
        }
    }

    /// <summary>Pages of a list call: the stand-in makes one call and yields the items of its answer.</summary>
    internal sealed class LocalPaginatedEnumerable<T> : IPaginatedEnumerable<T>
    {
        readonly Func<CancellationToken, Task<List<T>>> _page;

        public LocalPaginatedEnumerable(Func<CancellationToken, Task<List<T>>> page) => _page = page;

        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            foreach (var item in await _page(cancellationToken) ?? new List<T>())
            {
                yield return item;
            }
        }
    }
}
