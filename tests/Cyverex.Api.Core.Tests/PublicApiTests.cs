using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Clients;
using Cyverex.Api.OAuth;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    /// <summary>
    /// The public API's servers, started as 009's PublicApiManager.Start starts them (plain http, Office 365 sign-in
    /// on, the Entra and Graph "me" endpoints pointed at <see cref="LocalEntraService"/> on this machine).
    /// </summary>
    public sealed class PublicApiFixture : IDisposable
    {
        private const string PassThroughClientId = "0000000F-0000-4000-0000-000000000001";

        internal readonly LocalEntraService Entra;
        internal readonly OAuthServerConfig OAuthConfig;
        internal readonly string GraphAuthority;
        internal readonly ErrorLog Errors = new ErrorLog();

        public PublicApiFixture()
        {
            Log.AddListener(Errors);
            Entra = new LocalEntraService(ServerTests.FreePort());
            string oauthAuthority = "http://127.0.0.1:" + ServerTests.FreePort();
            GraphAuthority = "http://127.0.0.1:" + ServerTests.FreePort();

            OAuthConfig = new OAuthServerConfig(oauthAuthority, "v2.0", true);
            OAuthConfig.InitializeWinAuth("http://127.0.0.1:" + ServerTests.FreePort() + "/win");
            OAuthConfig.InitializeO365Auth(LocalEntraService.TenantId, Entra.BaseUrl, Entra.MeEndpoint,
                new[] { "openid", "profile", "email", "offline_access" }, TimeSpan.FromSeconds(30));
            var graphConfig = new GraphServerConfig { Authority = GraphAuthority, Endpoint = GraphAuthority + "/v1.0" };

            var clientCache = new ClientCache();
            var client = new ClientInfo { Id = PassThroughClientId };
            client.Urls.Add("urn:ietf:wg:oauth:2.0:oob");
            clientCache.Add(client);

            var openIdConfig = new OpenIdConfiguration();
            openIdConfig.Initialize(OAuthConfig, graphConfig);
            Cyverex.Api.Core.Server.Initialize(graphConfig);
            Cyverex.Api.OAuth.Server.Initialize(OAuthConfig, openIdConfig, clientCache);
        }

        /// <summary>
        /// An access token from the OAuth server's token endpoint: the Office 365 password grant.
        /// </summary>
        internal string AcquireToken(HttpClient http)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = PassThroughClientId,
                ["auth_provider"] = "office365",
                ["username"] = LocalEntraService.UserName,
                ["password"] = LocalEntraService.Password,
                ["scope"] = "openid"
            });
            HttpResponseMessage response = http.PostAsync(OAuthConfig.TokenEndpoint, form).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body).Value<string>("access_token");
        }

        public void Dispose()
        {
            Cyverex.Api.OAuth.Server.Uninitialize();
            Cyverex.Api.Core.Server.Uninitialize();
            Entra.Dispose();
        }

        /// <summary>
        /// The errors the API logs (the exception filter logs each failure with its stack).
        /// </summary>
        internal sealed class ErrorLog : ILogListener
        {
            private readonly List<string> entries = new List<string>();

            public string Id => "tests";
            public bool IsInfoEnabled => false;
            public bool IsWarnEnabled => true;
            public bool IsErrorEnabled => true;

            internal string Text
            {
                get { lock (entries) return string.Join(Environment.NewLine, entries); }
            }

            public void Error(string message, params object[] args) { lock (entries) entries.Add(string.Format(message, args)); }
            public void Warn(string message, params object[] args) { lock (entries) entries.Add(string.Format(message, args)); }
            public void Info(string message, params object[] args) { }
            public void Debug(string message, params object[] args) { }
        }
    }

    // one server starts at a time: under Mono, two starting at once (each scanning the controller types) can fail to
    // load an assembly that either loads alone
    [Collection("api servers")]
    public class PublicApiTests : IClassFixture<PublicApiFixture>
    {
        private readonly PublicApiFixture api;

        public PublicApiTests(PublicApiFixture api)
        {
            this.api = api;
        }

        // A token from the OAuth server opens the API: $metadata is the admin model, and adminUnits goes through the
        // registered provider and the admin unit service to the policy manager service's client (014's
        // RulesManagerClient in WcfExtensions.Using). There it fails: the caller's claims header is encrypted with a
        // key that is not in the sources, and no RulesService listens here; the exception filter answers 500.
        [Fact]
        public void TokenFromOAuthServer_AdminUnitsGoThroughProviderToPolicyManagerService()
        {
            using (var http = new HttpClient())
            {
                string token = api.AcquireToken(http);

                HttpResponseMessage metadata = http.GetAsync(api.GraphAuthority + "/v1.0/$metadata").Result;
                string metadataBody = metadata.Content.ReadAsStringAsync().Result;
                Assert.True(metadata.StatusCode == HttpStatusCode.OK, metadataBody);
                Assert.Contains("Name=\"adminUnit\"", metadataBody);

                var request = new HttpRequestMessage(HttpMethod.Get, api.GraphAuthority + "/v1.0/adminUnits");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                HttpResponseMessage response = http.SendAsync(request).Result;
                string body = response.Content.ReadAsStringAsync().Result;

                Assert.True(response.StatusCode == HttpStatusCode.InternalServerError, response.StatusCode + " " + body);
                string log = api.Errors.Text;
                Assert.Contains("AdminUnitProvider.Get", log);
                Assert.Contains("CommunicationManager.GetAdminUnits", log);
                Assert.Contains("WcfExtensions.Using", log);
                Assert.Contains("Request_Unspecified", body);
            }
        }

        // Without a token the admin routes are refused before any provider runs.
        [Fact]
        public void AdminUnitsWithoutToken_AreRefused()
        {
            using (var http = new HttpClient())
            {
                HttpResponseMessage response = http.GetAsync(api.GraphAuthority + "/v1.0/adminUnits").Result;

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }
    }
}
