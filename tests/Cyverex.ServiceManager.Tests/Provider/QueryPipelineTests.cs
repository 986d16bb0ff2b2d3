using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNet.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Provider;

public class QueryPipelineTests
{
    // The provider's registration over the schema the configuration and queries modules build,
    // the steps SchemaLoader.Load takes.
    internal static ServiceProvider BuildServices(IServiceCollection services = null, Action<IServiceCollection> replace = null) =>
        BuildServices(Model(new ConfigurationSchemaBuilder(), new QueriesSchemaBuilder()), services, replace);

    // The schema the given modules build, as SchemaLoader.Load builds it.
    internal static EdmModel Model(params ISchemaBuilder[] modules)
    {
        var modelBuilder = new ModelBuilder(LogManager.GetLogger(typeof(QueryPipelineTests)));
        foreach (var module in modules)
            module.RegisterTypes(modelBuilder);
        var model = (EdmModel)modelBuilder.Build();
        foreach (var module in modules)
            module.OnPostBuild(model, null);
        return model;
    }

    // The provider's registration over the given schema.
    internal static ServiceProvider BuildServices(EdmModel model, IServiceCollection services = null, Action<IServiceCollection> replace = null)
    {
        services = (services ?? new ServiceCollection())
            .AddSingleton(LogManager.GetLogger(typeof(QueryPipelineTests)))
            .AddSingleton(new ODataQuerySettings())
            .AddProviderServices()
            .AddSingleton<ISchema, Cyverex.ServiceManager.Schema.Schema>();
        replace?.Invoke(services);
        var provider = services.BuildServiceProvider();
        ((Cyverex.ServiceManager.Schema.Schema)provider.GetRequiredService<ISchema>()).Initialize(model);
        return provider;
    }

    internal static GraphObject[] Items() => new[] { "alpha", "beta", "Bravo", "charlie", "delta" }
        .Select((name, i) => new GraphObject(new Dictionary<string, object>
        {
            ["name"] = name,
            ["shared"] = i % 2 == 0,
            ["properties"] = new[] { "owner", name },
        }))
        .ToArray();

    [Fact]
    public void QueryOptions_ParsedAgainstTheModel_FilterAndPageItemsInMemory()
    {
        using var services = BuildServices();
        var factory = services.GetRequiredService<IQueryFactory>();
        var binder = services.GetRequiredService<IQueryBinder>();

        var options = factory.CreateOptions("savedQueries", new QueryOption[]
        {
            new FilterOption("startswith(name,'b') or (shared eq true and name ne 'alpha')"),
            new SkipOption(1),
            new TopOption(1),
        });

        Assert.Equal("savedQueries", options.Path.ToString());
        Assert.Equal(new[] { "name", "shared" }, options.Filter.AffectedProps);
        // beta, Bravo and delta match; skip 1 and top 1 leave the second
        Assert.Equal(new[] { "Bravo" }, binder.ApplyToGraph(Items(), options).Select(n => n.Get<string>("name")));

        var all = factory.CreateOptions("savedQueries", new QueryOption[] { new FilterOption("name in ('delta','x') or not shared") });
        Assert.Equal(new[] { "beta", "charlie", "delta" }, binder.ApplyToGraph(Items(), all).Select(n => n.Get<string>("name")));
    }

    [Fact]
    public void FilterFunction_TheInMemoryBinderLacks_IsReported()
    {
        using var services = BuildServices();
        var options = services.GetRequiredService<IQueryFactory>()
            .CreateOptions("savedQueries", new QueryOption[] { new FilterOption("year(createdDateTime) eq 2020") });

        Assert.Throws<ODataException>(() => services.GetRequiredService<IQueryBinder>().ApplyToGraph(Items(), options));
    }
}
