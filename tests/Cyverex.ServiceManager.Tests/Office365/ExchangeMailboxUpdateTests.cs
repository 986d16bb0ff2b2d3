using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// A mailbox update of the Exchange provider, as AddExchangeServices joins it: the mailbox service
/// turns the update into one Set-Mailbox InvokeCommand action on the tenant's Exchange path.
/// </summary>
public class ExchangeMailboxUpdateTests
{
    private const string TenantId = "2b8f6d1e-0c4a-4f5e-9d3b-7a1c2e3f4a5b";
    private const string MailboxId = "9e7d5c3b-1a2f-4e6d-8c0b-2a4f6e8d0c1b";

    private static (IMailboxService service, List<(string path, object action, IDictionary<string, StringValues>? options)> calls) Create()
    {
        var calls = new List<(string, object, IDictionary<string, StringValues>?)>();
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.ExecuteActionAsync))
            {
                calls.Add(((string)args[0]!, args[1]!, (IDictionary<string, StringValues>?)args[^1]));
            }
            return null;
        });
        var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(ExchangeMailboxUpdateTests)))
            .AddSingleton(requests)
            .AddExchangeServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();
        return (provider.GetRequiredService<IMailboxService>(), calls);
    }

    [Fact]
    public async Task MailboxUpdate_IsOneSetMailboxInvokeCommand_WithIdentityTheChangedValuesAndTheMailboxAnchor()
    {
        var (service, calls) = Create();
        var update = new GraphObject();
        update.Set("DisplayName", "Ann Lee");
        update.Set("HiddenFromAddressListsEnabled", true);

        await service.UpdateMailboxAsync(TenantId, MailboxId, update);

        var (path, action, options) = Assert.Single(calls);
        Assert.EndsWith($"/{TenantId}/exchange/microsoft.exo.invokeCommand", path);
        var input = Assert.IsType<Dictionary<string, object>>(((Dictionary<string, object>)action)["CmdletInput"]);
        Assert.Equal("Set-Mailbox", input["CmdletName"]);
        var parameters = Assert.IsType<Dictionary<string, object>>(input["Parameters"]);
        Assert.Equal(MailboxId, parameters["Identity"]);
        Assert.Equal("Ann Lee", parameters["DisplayName"]);
        Assert.Equal(true, parameters["HiddenFromAddressListsEnabled"]);
        Assert.NotNull(options);
        Assert.Equal($"{MailboxId}@{TenantId}", options![ExoHeaders.Anchor].ToString());
    }

    [Fact]
    public async Task MailboxUpdate_WithIdentityInTheValues_FailsBeforeAnyCommandIsSent()
    {
        var (service, calls) = Create();
        var update = new GraphObject();
        update.Set("Identity", "other");

        await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateMailboxAsync(TenantId, MailboxId, update));
        Assert.Empty(calls);
    }
}
