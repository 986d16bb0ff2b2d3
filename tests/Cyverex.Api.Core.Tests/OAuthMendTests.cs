using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Clients;
using Cyverex.Api.OAuth;
using Cyverex.Graph.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    [Collection("api servers")]
    public class OAuthMendTests
    {
        // The Office 365 password grant where the identity platform issues no refresh token (offline_access not asked
        // for): the OAuth server still issues its access token.
        [Fact]
        public void O365PasswordGrant_WithoutRefreshToken_IssuesToken()
        {
            using (var entra = new NoRefreshTokenEntra(ServerTests.FreePort()))
            {
                var config = new OAuthServerConfig("http://127.0.0.1:" + ServerTests.FreePort(), "v2.0", true);
                config.InitializeWinAuth("http://127.0.0.1:" + ServerTests.FreePort() + "/win");
                config.InitializeO365Auth(LocalEntraService.TenantId, entra.BaseUrl, entra.BaseUrl + "/v1.0/me",
                    new[] { "openid", "profile", "email" }, TimeSpan.FromSeconds(30));
                string graphAuthority = "http://127.0.0.1:" + ServerTests.FreePort();
                var openIdConfig = new OpenIdConfiguration();
                openIdConfig.Initialize(config, new GraphServerConfig { Authority = graphAuthority, Endpoint = graphAuthority + "/v1.0" });
                var clientCache = new ClientCache();
                var client = new ClientInfo { Id = "0000000F-0000-4000-0000-000000000001" };
                client.Urls.Add("urn:ietf:wg:oauth:2.0:oob");
                clientCache.Add(client);
                Cyverex.Api.OAuth.Server.Initialize(config, openIdConfig, clientCache);
                try
                {
                    using (var http = new HttpClient())
                    {
                        var form = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["grant_type"] = "password",
                            ["client_id"] = client.Id,
                            ["auth_provider"] = "office365",
                            ["username"] = LocalEntraService.UserName,
                            ["password"] = LocalEntraService.Password,
                            ["scope"] = "openid"
                        });
                        HttpResponseMessage response = http.PostAsync(config.TokenEndpoint, form).Result;
                        string body = response.Content.ReadAsStringAsync().Result;

                        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                        Assert.False(string.IsNullOrEmpty(JObject.Parse(body).Value<string>("access_token")), body);
                    }
                }
                finally
                {
                    Cyverex.Api.OAuth.Server.Uninitialize();
                }
            }
        }

        // The identity platform's token endpoint answering without a refresh token, and Graph "me" for that token.
        private sealed class NoRefreshTokenEntra : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            internal NoRefreshTokenEntra(int port)
            {
                BaseUrl = "http://127.0.0.1:" + port;
                this.listener.Prefixes.Add(BaseUrl + "/");
                this.listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            internal string BaseUrl { get; }

            private void Serve()
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    string path = context.Request.Url.AbsolutePath;
                    new StreamReader(context.Request.InputStream).ReadToEnd();
                    string json = path.EndsWith("/oauth2/v2.0/token") ? "{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"entra-access\"}"
                        : path == "/v1.0/me" ? "{\"id\":\"3f1c0e0a-5a5b-4d3e-9c1a-0000000000bb\",\"userPrincipalName\":\"" + LocalEntraService.UserName + "\"}"
                        : "{\"value\":[]}";
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                this.listener.Close();
            }
        }
    }
}
