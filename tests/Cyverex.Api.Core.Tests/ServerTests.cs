using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Cyverex.Api.Core.Contracts;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    public class ServerTests
    {
        // The Graph server as 009's PublicApiManager starts it (authority and endpoint on a free local port) serves the
        // OData admin model at the v1.0 route.
        [Fact]
        public void Initialize_ServesODataMetadata()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string authority = "http://127.0.0.1:" + port;
            Server.Initialize(new GraphServerConfig { Authority = authority, Endpoint = authority + "/v1.0" });
            try
            {
                using (var client = new HttpClient())
                {
                    var response = client.GetAsync(authority + "/v1.0/$metadata").Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    Assert.True(response.StatusCode == HttpStatusCode.OK, body);
                    Assert.Contains("cyverex.admin", body);
                }
            }
            finally
            {
                Server.Uninitialize();
            }
        }
    }
}
