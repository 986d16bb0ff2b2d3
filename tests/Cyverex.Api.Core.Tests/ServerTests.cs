using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Cyverex.Api.Core.Contracts;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    [Collection("api servers")]
    public class ServerTests
    {
        // The localhost Graph server, started as 009's PublicApiManager.StartLocalhost starts it (the localhost OAuth
        // server's configuration and signing key first), serves the OData admin model at the v1.0 route.
        [Fact]
        public void LocalhostServer_ServesODataMetadata()
        {
            int oauthPort = FreePort(), graphPort = FreePort();
            string graphAuthority = "http://127.0.0.1:" + graphPort;
            Cyverex.Api.OAuth.LocalhostServer.Configuration = new OAuthServerConfig("http://127.0.0.1:" + oauthPort, "v2.0", true);
            Cyverex.Api.OAuth.LocalhostServer.SigningKey = new byte[64];
            LocalhostServer.Initialize(new GraphServerConfig { Authority = graphAuthority, Endpoint = graphAuthority + "/v2.0" });
            try
            {
                using (var client = new HttpClient())
                {
                    var response = client.GetAsync(graphAuthority + "/v1.0/$metadata").Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                    Assert.Contains("cyverex.admin", body);
                }
            }
            finally
            {
                LocalhostServer.Uninitialize();
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
