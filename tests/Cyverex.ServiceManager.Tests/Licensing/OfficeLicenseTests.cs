using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models.License;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Licensing;

/// <summary>
/// The Office licence service as AddLicensingServices registers it; Microsoft Graph is a stand-in and the
/// cache runs each factory.
/// </summary>
public class OfficeLicenseTests
{
    [Fact]
    public async Task ServicePlans_OfASkuTheTenantDoesNotSubscribe_AreEmpty()
    {
        var requests = FakeOf<IRequestService>.Create((method, args) =>
            method.Name == nameof(IRequestService.SearchAllAsync) && method.ReturnType == typeof(Task<List<SubscribedSku>>)
                ? Task.FromResult(new List<SubscribedSku>())
                : null);
        var cache = FakeOf<ICacheService>.Create((method, args) =>
            method.Name == nameof(ICacheService.GetOrAddAbsoluteAsync) ? ((Delegate)args[1]!).DynamicInvoke() : null);
        using var provider = new ServiceCollection()
            .AddSingleton(LogManager.GetLogger(typeof(OfficeLicenseTests)))
            .AddSingleton(requests)
            .AddSingleton(cache)
            .AddSingleton(FakeOf<ITelemetryReporterService>.Create((m, a) => null))
            .AddSingleton(FakeOf<IFactory<IPackedFile>>.Create((m, a) => null))
            .AddLicensingServices(new ConfigurationBuilder().Build())
            .BuildServiceProvider();

        var plans = await provider.GetRequiredService<IOfficeLicenseService>()
            .GetTenantLicenseServicePlans("5e1f0a7c-2b1d-4c3e-9f00-000000000001", Guid.Parse("c7df2760-2c81-4ef7-b578-5b5392b571df"));

        Assert.Empty(plans);
    }
}
