using System.Reflection;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Queries.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Queries;

public class SavedQueryTests
{
    // Test stand-in for the services a saved query's filter does not reach: every call answers
    // the default.
    public class Unanswered : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) =>
            targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
    }

    [Fact]
    public async Task SavedQuery_BuildsTheFilterItsConditionsDescribe()
    {
        var services = new ServiceCollection().AddQueryServices()
            .AddSingleton(DispatchProxy.Create<IAnnotationHelper, Unanswered>())
            .AddSingleton(DispatchProxy.Create<IQueryAnnotations, Unanswered>())
            .AddSingleton(DispatchProxy.Create<ISystemAccounts, Unanswered>())
            .AddSingleton(DispatchProxy.Create<IScriptingService, Unanswered>());
        // the request pipeline's storage is not reached while the filter is built
        using var provider = QueryPipelineTests.BuildServices(services, n => n.AddSingleton(DispatchProxy.Create<IRequestService, Unanswered>()));

        var query = new savedQuery { targetType = "cyverex.graph.savedQuery", advancedFilter = "shared eq true" };
        query.Set("expression", new logicalExpression
        {
            @operator = logicalOperator.or,
            operands = new queryExpression[]
            {
                new propertyExpression { property = "name", @operator = comparisonOperator.startsWith, value = "b" },
                new propertyExpression { property = "description", @operator = comparisonOperator.present },
            },
        });

        var filter = await provider.GetRequiredService<IQueriesService>().BuildFilterAsync(query);

        // the built filter, run through the provider, picks the shared items named b... or described
        var items = new[] { ("alpha", true, "x"), ("beta", true, null), ("bravo", false, null), ("delta", true, null) }
            .Select(n => new GraphObject(new Dictionary<string, object> { ["name"] = n.Item1, ["shared"] = n.Item2, ["description"] = n.Item3 }));
        var options = provider.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[] { new FilterOption(filter) });
        Assert.Equal(new[] { "alpha", "beta" }, provider.GetRequiredService<IQueryBinder>().ApplyToGraph(items, options).Select(n => n.Get<string>("name")));
    }
}
