using Cyverex.ServiceManager.Office365.Exchange;
using Cyverex.ServiceManager.Office365.Teams;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using Flurl.Http;
using Flurl.Http.Testing;
using log4net;
using Polly;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

public class Office365EdgeCaseTests
{
    [Fact]
    public async Task ExchangeCommand_WithoutParameters_Runs()
    {
        var mailbox = FakeOf<IShellObject>.Create((m, a) => null);
        var runs = new List<PipelineCommand[]>();
        var shell = FakeOf<IShellSession>.Create((method, args) =>
        {
            if (method.Name == nameof(IShellSession.IsValid))
            {
                return true;
            }
            if (method.Name == nameof(IShellSession.InvokePipeCommand) && args[0] is IEnumerable<PipelineCommand> commands)
            {
                runs.Add(commands.ToArray());
                return new[] { mailbox };
            }
            return null;
        });
        var session = new ExchangeSession(LogManager.GetLogger(typeof(Office365EdgeCaseTests)), shell, () => { }, () => Task.FromResult(shell));

        var result = await session.InvokeAsync("Get-Mailbox");

        Assert.Same(mailbox, Assert.Single(result));
        Assert.Equal("Get-Mailbox", Assert.Single(Assert.Single(runs)).Command);
    }

    [Fact]
    public async Task AzureSearchResults_ReadPageByPage_GiveEachItemOnce()
    {
        var items = new[] { "a", "b", "c", "d", "e" }.Select(n => new GraphObject(new Dictionary<string, object> { ["name"] = n })).ToArray();

        var read = await new SearchResultReader(new AzureSearchEnumerator(items, 0, 2)).ToListAsync(10);

        Assert.Equal(new[] { "a", "b", "c", "d", "e" }, read.Select(n => n.Get<string>("name")));
    }

    [Fact]
    public async Task TeamsUserPolicies_AreRetriedThroughTheGivenPolicy_AfterATransientFailure()
    {
        using var http = new HttpTest();
        http.RespondWith("{\"error\":\"busy\"}", 503)
            .RespondWith("[{\"policyName\":\"Global\",\"policyType\":\"TeamsMeetingPolicy\"}]");
        var retry = Polly.Policy.Handle<FlurlHttpException>().RetryAsync(1);
        var client = new TeamsClient("http://127.0.0.1:9/OcsPowershellOAuth", retry,
            () => Task.FromResult("token-1"), LogManager.GetLogger(typeof(Office365EdgeCaseTests)));

        var policies = await client.GetUserPoliciesAsync("user-1");

        Assert.Equal("Global", Assert.Single(policies).Name);
        http.ShouldHaveCalled("*/Skype.User/users/user-1/policies").Times(2);
    }
}
