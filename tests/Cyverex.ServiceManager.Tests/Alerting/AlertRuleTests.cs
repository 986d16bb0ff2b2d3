using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.AspNet.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Alerting;

/// <summary>
/// A real-time change rule as the alerting service evaluates it when a change record is created:
/// the record the rule's filter matches starts the rule's job (which raises the alert) with the
/// record as its target; any other record starts nothing.
/// </summary>
public class AlertRuleTests
{
    [Fact]
    public async Task ChangeRule_RaisesForTheChangeRecordItsFilterMatchesOnly()
    {
        var logger = LogManager.GetLogger(typeof(AlertRuleTests));
        var modelBuilder = new ModelBuilder(logger);
        new ConfigurationSchemaBuilder().RegisterTypes(modelBuilder);
        modelBuilder.AddEntitySet<historyRecord>("historyRecords");
        var model = (EdmModel)modelBuilder.Build();
        using var provider = new ServiceCollection()
            .AddSingleton(logger)
            .AddSingleton(new ODataQuerySettings())
            .AddProviderServices()
            .AddSingleton<ISchema, Cyverex.ServiceManager.Schema.Schema>()
            .BuildServiceProvider();
        var schema = (Cyverex.ServiceManager.Schema.Schema)provider.GetRequiredService<ISchema>();
        schema.Initialize(model);

        // the rule as the rules service hands it over: its saved query's filter on change records
        var options = provider.GetRequiredService<IQueryFactory>().CreateOptions("historyRecords",
            new QueryOption[] { new FilterOption("nestedType eq 'user' and initiatorName eq 'mallory'") });
        var rule = new EffectiveAlertRule
        {
            Id = "rule-1", Name = "user changed by mallory", Path = "historyRecords",
            TargetType = options.Path.EntityType, QueryOptions = options, Filter = options.Filter.ToString(),
            RuntimeFilterSupported = true, Synchronous = true,
        };
        var rules = FakeOf<IAlertRulesService>.Create((m, _) =>
            m.Name == nameof(IAlertRulesService.GetRulesAsync) ? Task.FromResult<IEnumerable<EffectiveAlertRule>>(new[] { rule }) : null);
        var started = new List<(string JobId, JobRunParams Run)>();
        var jobs = FakeOf<IJobManager>.Create((m, a) =>
        {
            if (m.Name == nameof(IJobManager.ExecuteJobAsync) && a.Length == 2) started.Add(((string)a[0]!, (JobRunParams)a[1]!));
            return null;
        });
        var alerting = new AlertingService(logger, schema, null, null, rules,
            FakeOf<IJobManagerFactory>.Create((_, _) => jobs), FakeOf<ICacheService>.Create((_, _) => null),
            null, null, null, null, null, null);

        GraphObject Record(string id, string nestedType, string initiator) => new historyRecord
        {
            id = id, objectType = "cyverex.graph.historyRecord", nestedType = nestedType, initiatorName = initiator,
        };

        await alerting.OnCreateAsync(Record("r1", "user", "alice"), null);
        await alerting.OnCreateAsync(Record("r2", "group", "mallory"), null);
        Assert.Empty(started);

        var matching = Record("r3", "user", "mallory");
        await alerting.OnCreateAsync(matching, null);
        var (jobId, run) = Assert.Single(started);
        Assert.Equal("rule-1", jobId);
        Assert.Same(matching, run.Args.Get("TargetItem"));
    }
}
