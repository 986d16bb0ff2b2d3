// Stand-in for the Microsoft Graph v4 SDK (the Microsoft.Graph package, whose 4.x builds need Microsoft.Graph.Core 2.x,
// which is not served here): the client of graph.microsoft.com/v1.0, the signed-in user's request (/me) and a request
// for any entity URL, as the older line's web portal (033) calls them; with the Json.NET serializer the SDK's client
// reads answers with when it is given none; and the on-premises members of the user that the admin console (012) reads.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class GraphServiceClient : BaseClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
            : this("https://graph.microsoft.com/v1.0", authenticationProvider, httpProvider)
        {
        }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider = null)
            : base(baseUrl, authenticationProvider, httpProvider ?? new HttpProvider(new Serializer()))
        {
        }

        /// <summary>The signed-in user.</summary>
        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);
    }

    public class UserRequestBuilder
    {
        private readonly string requestUrl;
        private readonly IBaseClient client;

        public UserRequestBuilder(string requestUrl, IBaseClient client)
        {
            this.requestUrl = requestUrl;
            this.client = client;
        }

        public UserRequest Request(IEnumerable<Option> options = null) => new UserRequest(requestUrl, client, options);
    }

    public class UserRequest : BaseRequest
    {
        public UserRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options)
            : base(requestUrl, client, options)
        {
        }

        public Task<User> GetAsync(CancellationToken cancellationToken = default)
        {
            return SendAsync<User>(null, cancellationToken);
        }
    }

    /// <summary>A request for the entity (or collection) at any Graph URL, read into the type the caller names.</summary>
    public class EntityRequest : BaseRequest
    {
        public EntityRequest(string requestUrl, IBaseClient client, IEnumerable<Option> options)
            : base(requestUrl, client, options)
        {
        }
    }

    public class Entity
    {
        public string Id { get; set; }

        /// <summary>The answer's properties that no member of the type holds (Json.NET fills it).</summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>The members of a Graph user that the portal (033) and the admin console's sign-in (012) read.</summary>
    public class User : Entity
    {
        public string UserPrincipalName { get; set; }

        public string DisplayName { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public bool? OnPremisesSyncEnabled { get; set; }

        public string OnPremisesImmutableId { get; set; }

        public string OnPremisesSecurityIdentifier { get; set; }
    }

    /// <summary>Reads and writes Graph JSON with Json.NET (names match without regard to case).</summary>
    public class Serializer : ISerializer
    {
        private readonly JsonSerializer serializer = JsonSerializer.CreateDefault();

        public T DeserializeObject<T>(Stream stream)
        {
            using (var reader = new JsonTextReader(new StreamReader(stream)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        public T DeserializeObject<T>(string inputString)
        {
            return string.IsNullOrEmpty(inputString) ? default : JsonConvert.DeserializeObject<T>(inputString);
        }

        public string SerializeObject(object serializeableObject)
        {
            return serializeableObject == null ? null : JsonConvert.SerializeObject(serializeableObject);
        }
    }
}
