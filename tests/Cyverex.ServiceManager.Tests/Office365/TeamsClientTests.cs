using Cyverex.ServiceManager.Office365.Teams;
using Flurl.Http;
using Flurl.Http.Testing;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

// Flurl's HttpTest answers every call in place, so no request leaves the process.
public class TeamsClientTests
{
    private const string LyncServiceUrl = "http://127.0.0.1:9/OcsPowershellOAuth";

    private static TeamsClient CreateClient() => new TeamsClient(LyncServiceUrl, Polly.Policy.NoOpAsync(),
        () => Task.FromResult("token-1"), LogManager.GetLogger(typeof(TeamsClientTests)));

    [Fact]
    public async Task BroadcastPolicies_AreReadFromTheODataPageWithTokenAndTarget()
    {
        using var http = new HttpTest();
        http.RespondWith("{\"value\":[{\"identity\":\"Global\",\"description\":\"org wide\"," +
                         "\"AllowBroadcastScheduling\":true,\"BroadcastRecordingMode\":\"AlwaysEnabled\"}]}");

        var policies = await CreateClient().GetBroadcastPoliciesAsync();

        var policy = Assert.Single(policies);
        Assert.Equal("Global", policy.Identity);
        Assert.Equal("org wide", policy.Description);
        Assert.True(policy.AllowBroadcastScheduling);
        Assert.Equal("AlwaysEnabled", policy.BroadcastRecordingMode);
        http.ShouldHaveCalled("*/OcsPowershellWebservice/TeamsMeetingBroadcastPolicy")
            .WithVerb(HttpMethod.Get)
            .WithOAuthBearerToken("token-1")
            .WithHeader("x-ms-target-uri", LyncServiceUrl);
    }

    [Fact]
    public async Task UserPackage_FailedAnswerIsThrownToTheCaller()
    {
        using var http = new HttpTest();
        http.RespondWith("{\"error\":\"denied\"}", 403);

        var error = await Assert.ThrowsAsync<FlurlHttpException>(() => CreateClient().GetUserPackageAsync("user-1"));

        Assert.Equal(403, error.StatusCode);
        http.ShouldHaveCalled("*/Teams.VerticalPackaging/package/assigned").WithHeader("user", "user-1");
    }
}
