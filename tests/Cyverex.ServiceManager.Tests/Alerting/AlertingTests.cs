using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Alerting.Jobs;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Scripting;
using Cyverex.ServiceManager.Tests.Statistics;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Alerting;

/// <summary>
/// The alerting services as AddAlertingServices registers them; the store, Microsoft Graph and the
/// job engine are stand-ins.
/// </summary>
public class AlertingTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(AlertingTests));

    private static GraphObject Item(string id, string path)
    {
        var item = new GraphObject();
        item.SetId(id);
        item.SetObjectPath(path);
        return item;
    }

    private static IServiceCollection Services(IRequestService requests) => new ServiceCollection()
        .AddSingleton(Log)
        .AddSingleton(requests)
        .AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null))
        .AddSingleton(FakeOf<IQueryFactory>.Create((_, _) => null))
        .AddSingleton(FakeOf<ICredentialService>.Create((_, _) => null))
        .AddInjectionServices()
        .AddAlertingServices();

    [Fact]
    public async Task ExchangeOnlineMail_SendsAnInlineFileCopyAndAReferenceLink()
    {
        var created = new List<(string Path, GraphObject Item)>();
        var requests = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name != nameof(IRequestService.CreateAsync))
                return null;
            created.Add(((string)a[0]!, (GraphObject)a[1]!));
            return RunRuleScriptTests.Answer(m, Item("draft-1", "draft-1"));
        });
        using var provider = Services(requests).BuildServiceProvider();
        var bytes = new byte[] { 1, 2, 3, 4 };

        await provider.GetRequiredService<IExchangeOnlineClient>().SendAsync(
            Item("u1", "tenants('t1')/users('u1')"), new[] { "ops@example.test" }, "Alert raised", "body",
            new[]
            {
                // a report handed over as bytes, with no stored location
                new attachment { name = "report.csv", content = bytes, method = attachmentMethod.attachCopy },
                new attachment { name = "report.html", contentLocation = "media/report.html", method = attachmentMethod.attachAsLink },
            },
            severity.warning);

        var attachments = created.Where(c => c.Path.EndsWith("/attachments")).Select(c => c.Item).ToArray();
        Assert.Equal(bytes, attachments.OfType<FileAttachment>().Single().contentBytes);
        Assert.Equal("#microsoft.graph.referenceAttachment", attachments.OfType<ReferenceAttachment>().Single().Get<string>("@odata.type"));
    }

    [Fact]
    public async Task MailAndSmtpConnectorTests_RejectARecipientWithoutAnAtSign()
    {
        var lookup = FakeOf<IIdentityLookup>.Create((m, a) => m.Name == nameof(IIdentityLookup.LookupUserAsync)
            ? Task.FromResult(Item("u1", "tenants('t1')/users('u1')"))
            : null);
        using var provider = Services(FakeOf<IRequestService>.Create((_, _) => null))
            .AddSingleton(lookup)
            .BuildServiceProvider();
        var connectors = provider.GetRequiredService<IFactory<IAlertingConnector>>();
        IAlertingConnector Mail(params string[] recipients) => connectors.CreateInstance("cyverex.graph.mailConnector",
            new mailConnector { sender = "guardian@example.test", recipients = recipients });
        IAlertingConnector Smtp(params string[] recipients) => connectors.CreateInstance("cyverex.graph.smtpConnector",
            new smtpConnector { server = "127.0.0.1", port = 25, sender = "guardian@example.test", recipients = recipients });

        await Mail("ops@example.test").TestAsync(false);
        await Smtp("ops@example.test").TestAsync(false);
        await Assert.ThrowsAsync<BadRequestException>(() => Mail("ops@example.test", "operations").TestAsync(false));
        await Assert.ThrowsAsync<BadRequestException>(() => Smtp("ops@example.test", "operations").TestAsync(false));
    }

    [Fact]
    public async Task RollbackAction_AdditionalOrFilter_KeepsTheIgnoredAccountsOut()
    {
        var ruleType = new EdmEntityType("cyverex.graph", "alertRule");
        var schema = FakeOf<ISchema>.Create((m, a) => m.Name == nameof(ISchema.GetEntityType) && a[0] as string == "cyverex.graph.alertRule" ? ruleType : null);
        var principals = FakeOf<IPrincipalLookupService>.Create((m, a) => m.Name == nameof(IPrincipalLookupService.LookupWindowsUserAsync)
            ? Task.FromResult(new PrincipalLookupResult { Name = (string)a[0]!, Id = "S-1-5-21-7" })
            : null);
        using var provider = Services(FakeOf<IRequestService>.Create((_, _) => null))
            .AddSingleton(schema)
            .AddSingleton(principals)
            .AddSingleton(FakeOf<ISystemAccounts>.Create((_, _) => null))
            .AddSingleton(FakeOf<IAnnotationHelper>.Create((_, _) => null))
            .BuildServiceProvider();
        var policy = (Cyverex.ServiceManager.Policy.Contracts.Policy)provider.GetRequiredService<IManagementSystemCache>();

        var rollback = new rollbackActionConfig
        {
            additionalFilter = "nestedType eq 'user' or nestedType eq 'group'",
            ignoredAccounts = new[] { "svc-sync" },
        };
        var rule = new GraphObject();
        rule.Set("actions", new GraphObject[] { rollback });
        var path = FakeOf<IRequestPath>.Create((m, _) => m.Name == "get_EntityType" ? ruleType : null);
        await policy.PreCreateAsync(new CreateRequest(path, rule));

        // the account exclusions hold for either nested type
        Assert.Equal("(nestedType eq 'user' or nestedType eq 'group') and (initiatorName ne null) and (initiatorId ne 'S-1-5-21-7' and initiatorName ne 'svc-sync')",
            rollback.effectiveFilter);
    }

    [Fact]
    public async Task UnboundActionRequest_PassesTheConnectorPolicy()
    {
        var schema = FakeOf<ISchema>.Create((m, a) => m.Name switch
        {
            nameof(ISchema.GetEntityType) => new EdmEntityType("cyverex.graph", (a[0] as string ?? "").Split('.').Last()),
            nameof(ISchema.GetProperties) => Array.Empty<IEdmProperty>(),
            _ => null,
        });
        var services = Services(FakeOf<IRequestService>.Create((_, _) => null))
            .AddSingleton(schema)
            .AddSingleton(FakeOf<IConnectorService>.Create((_, _) => null));
        var registered = services.Single(d => d.ServiceType == typeof(Cyverex.ServiceManager.Policy.Contracts.Policy) && d.ImplementationType?.Name == "ConnectorPolicy");
        using var provider = services.BuildServiceProvider();
        var policy = (Cyverex.ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, registered.ImplementationType!);

        // an action bound to no entity type, such as the dictionary update
        var path = FakeOf<IRequestPath>.Create((m, _) => m.Name == "get_LastLiteral" ? "cyverex.graph.update" : null);
        await policy.PostExecuteAsync(new ActionRequest(new Dictionary<string, object>(), path));
    }

    [Fact]
    public async Task TeamsAutoConfigure_CreatesOnlyTheChannelThatIsMissing()
    {
        var created = new List<string>();
        var requests = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name == nameof(IRequestService.SearchAsync))
                return StatisticsEdgeCaseTests.Found(new[] { Item("t1", "tenants('t1')") });
            if (m.Name == nameof(IRequestService.CreateAsync))
            {
                created.Add((string)a[0]!);
                return RunRuleScriptTests.Answer(m, Item("new-channel", (string)a[0]!));
            }
            return null;
        });
        GraphObject? channel = null;
        var lookup = FakeOf<IIdentityLookup>.Create((m, a) => m.Name switch
        {
            nameof(IIdentityLookup.LookupTeamAsync) => Task.FromResult(Item("team-1", "tenants('t1')/teams('team-1')")),
            nameof(IIdentityLookup.LookupChannelAsync) => Task.FromResult(channel),
            _ => null,
        });
        using var provider = Services(requests)
            .AddSingleton(lookup)
            .AddSingleton(FakeOf<ITeamsIdentities>.Create((_, _) => null))
            .BuildServiceProvider();
        var configs = provider.GetRequiredService<IFactory<ITeamsConnectorConfig>>();
        var settings = new teamsConnector { team = "Operations", channel = "Alerts" };

        // the team exists, the channel does not: the channel is created in that team
        var config = configs.CreateInstance(settings);
        await config.AutoConfigureAsync();
        Assert.Equal("new-channel", config.Channel!.GetId());
        Assert.Single(created);
        Assert.Contains("team-1", created[0]);

        // both exist: nothing is created
        created.Clear();
        channel = Item("channel-1", "tenants('t1')/teams('team-1')/channels('channel-1')");
        config = configs.CreateInstance(settings);
        await config.AutoConfigureAsync();
        Assert.Equal("channel-1", config.Channel!.GetId());
        Assert.Empty(created);
    }

    [Fact]
    public async Task RuleJobStartFails_TheNextChangeStartsTheRuleAgain()
    {
        var userType = new EdmEntityType("cyverex.graph", "user");
        var user = Item("u1", "users('u1')");
        var rule = new EffectiveAlertRule
        {
            Id = "rule-1", Name = "user changed", Path = "users", Filter = "accountEnabled eq false",
            FilterKind = alertRuleRuntimeFiltering.query, TargetType = userType, Synchronous = true,
        };
        var starts = 0;
        var jobs = FakeOf<IJobManager>.Create((m, a) => m.Name == nameof(IJobManager.ExecuteJobAsync)
            // the first start fails, as it does while the job manager is unavailable
            ? ++starts == 1 ? Task.FromException(new InvalidOperationException("job manager unavailable")) : Task.CompletedTask
            : null);
        var cache = new Dictionary<string, object?>();
        using var provider = Services(FakeOf<IRequestService>.Create((m, a) => m.Name == nameof(IRequestService.SearchAsync) ? StatisticsEdgeCaseTests.Found(new[] { user }) : null))
            .AddSingleton(FakeOf<ISchema>.Create((_, _) => null))
            .AddSingleton(FakeOf<IAlertRulesService>.Create((m, _) => m.Name == nameof(IAlertRulesService.GetRulesAsync)
                ? Task.FromResult<IEnumerable<EffectiveAlertRule>>(new[] { rule })
                : null))
            .AddSingleton(FakeOf<IJobManagerFactory>.Create((_, _) => jobs))
            .AddSingleton(FakeOf<ICacheService>.Create((m, a) =>
            {
                if (m.Name == nameof(ICacheService.SetAbsolute))
                    cache[(string)a[0]!] = a[1];
                return m.Name == nameof(ICacheService.Get) && cache.TryGetValue((string)a[0]!, out var value) ? value : null;
            }))
            .AddSingleton(FakeOf<IAlertBuilder>.Create((_, _) => null))
            .AddSingleton(FakeOf<IScriptingService>.Create((_, _) => null))
            .AddSingleton(FakeOf<IJobServices>.Create((_, _) => null))
            .AddSingleton(FakeOf<IAlertEventLog>.Create((_, _) => null))
            .AddSingleton(FakeOf<IEventLogService>.Create((_, _) => null))
            .AddSingleton(FakeOf<IJsonSerializer>.Create((_, _) => null))
            .AddSingleton(FakeOf<IExecutionContextService>.Create((_, _) => null))
            .AddSingleton(FakeOf<ILoggerContext>.Create((_, _) => null))
            .BuildServiceProvider();
        var alerting = provider.GetRequiredService<IAlertingService>();

        await alerting.OnCreateAsync(user, userType);
        await alerting.OnCreateAsync(user, userType);

        Assert.Equal(2, starts);
    }

    [Fact]
    public void LinkDefinitions_EachRelationHasItsOwnUniqueId()
    {
        var definitions = new AlertLinkDefintionBuilder().GetDefinitions().ToList();

        Assert.Equal(definitions.Count, definitions.Select(d => d.UniqueId).Distinct().Count());
    }

    [Fact]
    public async Task RuleRunStop_SuccessIsLoggedCleanAndWarningsWithTheRunErrors()
    {
        var logged = new List<(EventLogId Id, executionError[]? Errors)>();
        var messages = new AlertRuleMessages(Log, FakeOf<IMessageLogger>.Create((m, a) =>
        {
            if (m.Name == nameof(IMessageLogger.LogMessageAsync))
                logged.Add(((EventLogId)a[4]!, (executionError[]?)a[6]));
            return null;
        }));
        var error = new executionError { message = "mail connector unreachable" };
        var run = new executionRecord();
        run.Set("actionResults", new actionResult[] { new commonActionResult { errors = new[] { error } } });
        var job = FakeOf<IJobContext>.Create((m, _) => m.Name switch
        {
            "get_JobInstance" => run,
            "get_JobInstanceId" => Guid.NewGuid().ToString(),
            _ => null,
        });
        IJobExecutionResult Result(executionResult result) => FakeOf<IJobExecutionResult>.Create((m, _) => m.Name == "get_ExecutionResult" ? result : null);

        await messages.LogJobStopAsync(job, Result(executionResult.success));
        await messages.LogJobStopAsync(job, Result(executionResult.warning));

        Assert.Equal(new[] { EventLogId.AlertingRuleCompletedSuccessfully, EventLogId.AlertingRuleCompletedWithWarnings }, logged.Select(l => l.Id));
        Assert.Null(logged[0].Errors);
        Assert.Equal(new[] { error }, logged[1].Errors);
    }
}
