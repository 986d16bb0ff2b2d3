using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Query.Visitors;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Provider;

/// <summary>
/// Query options of the provider over the service's own model (saved queries): rewriting a filter
/// or an order, translating a tree back to text, joining filters and analysing a rule filter.
/// </summary>
public class QueryOptionsTests
{
    [Fact]
    public void RemovingACollectionPropertyUsedInAny_LeavesAFilterThatStillRuns()
    {
        using var services = QueryPipelineTests.BuildServices();
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[]
        {
            new FilterOption("properties/any(p: p eq 'owner') or name eq 'beta'"),
        });

        options.Filter.ReplaceProperty("properties", null, options.EntityType);

        // The removed collection is empty, so only the other branch matches.
        Assert.Equal(new[] { "beta" }, services.GetRequiredService<IQueryBinder>().ApplyToGraph(QueryPipelineTests.Items(), options).Select(n => n.Get<string>("name")));
    }

    [Fact]
    public void RenamingAPropertyOnlyTheSecondSortUses_RewritesTheWholeOrder()
    {
        using var services = QueryPipelineTests.BuildServices();
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[]
        {
            new OrderOption("name,shared desc"),
        });

        Assert.True(options.Order.ReplaceProperty("shared", "default", options.EntityType));

        Assert.Equal("name,default desc", options.Order.Value);
    }

    [Fact]
    public void NestedArithmeticOnTheRight_KeepsItsParentheses()
    {
        using var services = QueryPipelineTests.BuildServices();
        const string filter = "10 sub (4 sub 1) eq 7 and 8 div (4 mul 2) eq 1";
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[] { new FilterOption(filter) });

        Assert.Equal(filter, new TextNodeVisitor().TranslateNode(options.Filter.Expression));
    }

    [Fact]
    public void AndOfAnOrOfTwoGroups_KeepsTheOrTogether()
    {
        using var services = QueryPipelineTests.BuildServices();
        var filter = Filter.And("(name eq 'alpha') or (name eq 'beta')", "shared eq false");
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[] { new FilterOption(filter) });

        Assert.Equal(new[] { "beta" }, services.GetRequiredService<IQueryBinder>().ApplyToGraph(QueryPipelineTests.Items(), options).Select(n => n.Get<string>("name")));
    }

    [Fact]
    public void RuleFilterComparingAProperty_RecordsItOnceWithItsOperator()
    {
        using var services = QueryPipelineTests.BuildServices();
        var options = services.GetRequiredService<IQueryFactory>().CreateOptions("savedQueries", new QueryOption[] { new FilterOption("name eq 'alpha'") });

        var analysis = services.GetRequiredService<IRuntimeQuery>().AnalyzeFilter(options.Filter);

        var value = Assert.Single(analysis.Values);
        Assert.Equal(FilterOperator.Equals, value.Operator);
        Assert.Equal("alpha", value.Value);
    }
}
