using System.Net;
using System.Reflection;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Licensing;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Licensing;

/// <summary>
/// The licence check as AddLicensingServices registers it. The subscriptions come from the store
/// (SQL Server, not here), so a request service hands back the subscription rows a test gives.
/// The product state is computed by the code's own LicensingService; its licence reader, lead
/// and metadata services are left out because each needs the licence verifier, which cannot be
/// built without the signing key (see LicensingTests), and the product-state path never calls them.
/// </summary>
public class LicenseCheckPolicyTests
{
    private sealed class Setup : IDisposable
    {
        public ServiceProvider Provider = null!;
        public ServiceManager.Policy.Contracts.Policy Policy = null!;
        public LicensingService Licensing = null!;
        public ISubscriptionService Subscriptions = null!;
        public List<subscription> Stored = new();
        public List<string> Alerts = new();
        public List<string> Written = new();
        public IRequestService Requests = null!;
        public effectiveAnnotation TypeAnnotation = new();

        public void Dispose() => Provider.Dispose();
    }

    private static Setup Create()
    {
        var setup = new Setup();
        var log = LogManager.GetLogger(typeof(LicenseCheckPolicyTests));
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAllAsync) && method.ReturnType == typeof(Task<List<subscription>>))
            {
                return Task.FromResult(setup.Stored.ToList());
            }
            if (method.Name is nameof(IRequestService.CreateAsync) or nameof(IRequestService.UpdateAsync))
            {
                setup.Written.Add((string)args[0]!);
            }
            if (method.Name == nameof(IRequestService.GetAsync) && (string)args[0]! == "root")
            {
                return Task.FromResult(new GraphObject(new Dictionary<string, object> { ["hostName"] = "127.0.0.1", ["systemId"] = "5e1f0a7c-2b1d-4c3e-9f00-000000000001" }));
            }
            if (method.Name == nameof(IRequestService.SearchAsync))
            {
                var response = new SearchResponse();
                response.SetResult(new CollectionSearchResultsEnumerator(setup.Stored.ToArray()));
                return Task.FromResult(response);
            }
            return null;
        });
        var annotations = FakeOf<IAnnotationService>.Create((method, args) =>
            method.Name == nameof(IAnnotationService.GetTypeAnnotation) ? setup.TypeAnnotation : null);
        var alerts = FakeOf<ISystemAlertsService>.Create((method, args) =>
        {
            if (method.Name == nameof(ISystemAlertsService.CreateAsync))
            {
                setup.Alerts.Add((string)args[0]!);
            }
            return null;
        });
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SubscriptionSettings:Endpoint"] = "http://127.0.0.1:9/SFRedirect",
        }).Build();

        var services = new ServiceCollection()
            .AddSingleton(annotations)
            .AddSingleton(alerts)
            .AddSingleton(FakeOf<IAlertActionsBuilder>.Create((m, a) => null))
            .AddSingleton(FakeOf<IHistoryService>.Create((m, a) => null))
            .AddSingleton(FakeOf<IPortalUriFormatter>.Create((m, a) => null))
            .AddLicensingServices(configuration);
        services.AddSingleton<ILicensingService>(sp => setup.Licensing);
        setup.Requests = requests;
        setup.Provider = QueryPipelineTests.BuildServices(services, s => s.AddSingleton(requests));
        setup.Subscriptions = setup.Provider.GetRequiredService<ISubscriptionService>();
        setup.Licensing = new LicensingService(log, null!, null!, setup.Provider.GetRequiredService<IProductSettings>(), null!,
            setup.Provider.GetRequiredService<ILicenseAlerting>(), requests, setup.Subscriptions);

        var registered = services.Single(d => d.ServiceType == typeof(ServiceManager.Policy.Contracts.Policy) && d.ImplementationType?.Name == "LicenseCheckPolicy");
        setup.Policy = (ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(setup.Provider, registered.ImplementationType!);
        return setup;
    }

    private static effectiveAnnotation Licensed(string feature, int level, params string[] behaviour)
    {
        var annotation = new effectiveAnnotation();
        annotation.Set(ShortTerms.LicensingTiers, new[] { new licenseTierAnnotationValue { feature = feature, level = level } });
        if (behaviour.Any())
        {
            annotation.Set(ShortTerms.LicensingBehaviour, behaviour);
        }
        return annotation;
    }

    private static CreateRequest ExternalCreate(IServiceProvider provider)
    {
        var path = provider.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", (IEnumerable<QueryOption>)null!).Path;
        return new CreateRequest(path, new GraphObject(new Dictionary<string, object> { ["name"] = "q" }))
        {
            Context = new RequestContext("1", RequestSource.External, null, null, null, null),
        };
    }

    // A trial subscription as the trial start stores it: the product the trial allocates is the one
    // whose tiers give full change monitoring and no forest recovery.
    private static subscription Trial(ISubscriptionService subscriptions, TimeSpan left) => new()
    {
        id = "1",
        name = "trial",
        type = subscriptionType.trial,
        status = subscriptionStatus.active,
        productId = subscriptions.GetSupportedProducts()!.First(p =>
            subscriptions.GetTiers(p).Any(t => t.feature == "CM" && t.level == 3) && subscriptions.GetTiers(p).Any(t => t.feature == "FR" && t.level == 0)),
        expirationDateTime = DateTime.UtcNow + left,
    };

    [Fact]
    public async Task ExternalWrite_IsRefused402ForAnUncoveredFeature_And400WhenTheTrialBlocksIt()
    {
        using var setup = Create();

        // nothing is licensed: the pre-activation tiers give forest recovery at level 0 only
        setup.TypeAnnotation = Licensed("FR", 1);
        var refused = await Assert.ThrowsAsync<FeatureNotLicensedException>(() => setup.Policy.PreCreateAsync(ExternalCreate(setup.Provider)));
        Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);

        // a running trial covers change monitoring, but the type is marked not for trials
        setup.Stored.Add(Trial(setup.Subscriptions, TimeSpan.FromDays(20)));
        setup.Provider.GetRequiredService<LicenseCheck>().Reset();
        setup.TypeAnnotation = Licensed("CM", 1, "NotInTrial");
        var blocked = await Assert.ThrowsAsync<LicenseException>(() => setup.Policy.PreCreateAsync(ExternalCreate(setup.Provider)));
        Assert.Equal(HttpStatusCode.BadRequest, blocked.StatusCode);
        Assert.IsNotType<FeatureNotLicensedException>(blocked);
    }

    [Fact]
    public async Task TrialExpiryWarning_IsRaisedAtStartOnlyUnder15DaysLeft()
    {
        using var setup = Create();

        setup.Stored.Add(Trial(setup.Subscriptions, TimeSpan.FromDays(20)));
        await setup.Licensing.InitializeAsync();
        Assert.Empty(setup.Alerts);

        setup.Stored[0] = Trial(setup.Subscriptions, TimeSpan.FromDays(10) + TimeSpan.FromHours(1));
        var state = await setup.Licensing.GetProductStateAsync();
        Assert.Equal(productState.valid, state.State);
        Assert.Equal(subscriptionType.trial, state.LicenseType);
        await setup.Licensing.InitializeAsync();
        var warning = Assert.Single(setup.Alerts);
        Assert.Contains("10", warning);
    }

    [Fact]
    public async Task StartTrial_IsRefusedAndRecordsNothing_WhenTheVendorEndpointDoesNotAnswer()
    {
        using var setup = Create();
        var log = LogManager.GetLogger(typeof(LicenseCheckPolicyTests));
        // the trial start reports the lead to the subscription endpoint, which points at this machine
        // where nothing answers; its metadata service is built without the licence reader, which
        // only reads keys of stored subscriptions (there are none)
        var meta = new LicenseMetaService(log, setup.Requests, FakeOf<Cyverex.ServiceManager.Storage.Contracts.IDatabaseMetadata>.Create((m, a) => null), null!,
            FakeOf<Cyverex.ServiceManager.Provider.Contracts.Serialization.IJsonSerializer>.Create((m, a) => null), FakeOf<IOfficeLicenseService>.Create((m, a) => null));
        var lead = ActivatorUtilities.CreateInstance<LeadService>(setup.Provider, meta);
        var licensing = new LicensingService(log, null!, lead, setup.Provider.GetRequiredService<IProductSettings>(), meta,
            setup.Provider.GetRequiredService<ILicenseAlerting>(), setup.Requests, setup.Subscriptions);

        var refused = await Assert.ThrowsAsync<LicenseActivateLeadFailedException>(() => licensing.StartTrialAsync("admin@example.test", null));

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.DoesNotContain(setup.Written, path => path.StartsWith(GraphPath.RootSettings));
        Assert.Equal(productState.notLicensed, (await licensing.GetProductStateAsync()).State);
    }
}
