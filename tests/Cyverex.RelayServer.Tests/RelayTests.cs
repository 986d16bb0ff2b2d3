using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Cyverex.RelayServer.Tests;

public class RelayTests : IClassFixture<RelayTests.Relay>
{
    public class Relay : WebApplicationFactory<Program>
    {
        public const string Key = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF";

        public Relay()
        {
            // The relay reads its keys from ./keys; the EC2 metadata lookup is switched off by the SDK's own setting.
            File.WriteAllText("keys", Key + Environment.NewLine);
            Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
        }
    }

    private readonly Relay relay;

    public RelayTests(Relay relay) => this.relay = relay;

    private static string Authorization(DateTime expires)
    {
        var expiry = expires.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var iv = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var aes = Aes.Create();
        aes.Key = Convert.FromHexString(Relay.Key);
        aes.IV = Convert.FromHexString(iv);
        var cipher = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes(expiry + iv), 0, (expiry + iv).Length);
        return $"{expiry}.{iv}.{Convert.ToHexString(cipher)}";
    }

    private HttpClient Client(DateTime? expires = null)
    {
        var client = relay.CreateClient();
        client.DefaultRequestHeaders.Add("RelayAuthorization", Authorization(expires ?? DateTime.UtcNow.AddHours(1)));
        return client;
    }

    [Fact]
    public async Task FrontendRequest_IsHeldUntilTheBackendPostsItsResponse()
    {
        var frontend = Client().GetAsync("/v0/configuration?x=1");

        var backend = Client();
        backend.DefaultRequestHeaders.Add("X-Inverting-Proxy-Backend-ID", "service-1");
        var ids = JsonSerializer.Deserialize<string[]>(await backend.GetStringAsync("/"));
        var id = Assert.Single(ids);
        Assert.False(frontend.IsCompleted);

        var fetch = new HttpRequestMessage(HttpMethod.Get, "/");
        fetch.Headers.Add("X-Inverting-Proxy-Request-ID", id);
        var raw = await (await backend.SendAsync(fetch)).Content.ReadAsStringAsync();
        Assert.StartsWith("GET /v0/configuration?x=1 HTTP/1.1", raw);

        var post = new HttpRequestMessage(HttpMethod.Post, "/")
        {
            Content = new StringContent("HTTP/1.1 201 Created\r\nX-Answer: yes\r\n\r\nhello")
        };
        post.Headers.Add("X-Inverting-Proxy-Request-ID", id);
        Assert.Equal(HttpStatusCode.OK, (await backend.SendAsync(post)).StatusCode);

        var response = await frontend.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("yes", response.Headers.GetValues("X-Answer").Single());
        Assert.Equal("True", response.Headers.GetValues("X-Through-Daltator-Relay").Single());
        Assert.Equal("hello", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Authorization_MissingWrongOrExpired_IsRefused()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await relay.CreateClient().GetAsync("/")).StatusCode);

        var wrong = relay.CreateClient();
        var valid = Authorization(DateTime.UtcNow.AddHours(1));
        wrong.DefaultRequestHeaders.Add("RelayAuthorization", valid[..^1] + (valid[^1] == '0' ? "1" : "0"));
        Assert.Equal(HttpStatusCode.Forbidden, (await wrong.GetAsync("/")).StatusCode);

        Assert.Equal(HttpStatusCode.Forbidden, (await Client(DateTime.UtcNow.AddHours(-1)).GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task UnansweredRequest_EndsWithTheCallerAndIsThenUnknown()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client().GetAsync("/late", cancel.Token));

        var fetch = new HttpRequestMessage(HttpMethod.Get, "/");
        fetch.Headers.Add("X-Inverting-Proxy-Backend-ID", "service-1");
        fetch.Headers.Add("X-Inverting-Proxy-Request-ID", Guid.NewGuid().ToString("n"));
        Assert.Equal(HttpStatusCode.NotFound, (await Client().SendAsync(fetch)).StatusCode);
    }
}
