using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Configuration;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Reader;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.UI;
using Cyverex.ServiceManager.Tests.Storage;
using Cyverex.ServiceManager.UserInterface;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Provider;

/// <summary>
/// Reading through the provider: paged reads, the graph serializer and the JSON graph converter as
/// the provider module registers them, and the parameters of an action request.
/// </summary>
public class ReadingTests
{
    private static ServiceProvider BuildServices() =>
        QueryPipelineTests.BuildServices(new ServiceCollection().AddCommonServices(new ConfigurationBuilder().Build()));

    [Fact]
    public async Task ReadAll_AnEmptyPageWithAContinuationLink_ReadsOnToTheLastPage()
    {
        using var services = QueryPipelineTests.BuildServices();
        var pages = new Queue<CollectionSearchResultsEnumerator>(new[]
        {
            new CollectionSearchResultsEnumerator(Array.Empty<GraphObject>(), "?$skiptoken=2"),
            new CollectionSearchResultsEnumerator(new[] { new GraphObject(new Dictionary<string, object> { ["name"] = "alpha" }) }, null, "?$deltatoken=d1"),
        });
        var requestService = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name != nameof(IRequestService.SearchAsync))
                return null;
            var response = new SearchResponse();
            response.SetResult(pages.Dequeue());
            return Task.FromResult(response);
        });
        var readers = new ReaderFactory(requestService, services.GetRequiredService<IQueryFactory>(), null, null, LogManager.GetLogger(typeof(ReadingTests)));

        var reader = readers.CreateReader("savedQueries", null, null);
        var items = await reader.ReadAllAsync();

        Assert.Equal(new[] { "alpha" }, items.Select(n => n.Get<string>("name")));
        Assert.Equal("d1", reader.DeltaLink);
    }

    [Fact]
    public void DeserializeToARuntimeType_DecryptsWhatSerializeEncrypted()
    {
        using var services = BuildServices();
        var serializer = services.GetRequiredService<IGraphSerializer>();

        var json = serializer.Serialize(new forestRecoveryJob { targetHostUserName = "admin", targetHostUserPassword = "Pa55word" });
        var job = Assert.IsType<forestRecoveryJob>(serializer.Deserialize(json, typeof(forestRecoveryJob)));

        Assert.DoesNotContain("Pa55word", json);
        Assert.Equal("admin", job.targetHostUserName);
        Assert.Equal("Pa55word", job.targetHostUserPassword);
    }

    [Fact]
    public void IntegerArraysPastTheIntRangeOrWithFractions_KeepTheirValues()
    {
        using var services = BuildServices();
        const string json = "{\"name\":\"q\",\"sizes\":[1,3000000000],\"ratios\":[1,2.5]}";

        var stored = services.GetRequiredService<IGraphSerializer>().Deserialize<GraphObject>(json);
        var converted = services.GetRequiredService<IJsonGraphConverter>().ToGraphObject(json, "cyverex.graph.savedQuery");

        foreach (var graph in new[] { stored, converted })
        {
            Assert.Equal(new[] { 1L, 3000000000L }, graph.Get("sizes"));
            Assert.Equal(new[] { 1d, 2.5d }, graph.Get("ratios"));
        }
    }

    [Fact]
    public void ActionRequestWithoutParameters_GivesTheDefaults()
    {
        using var services = QueryPipelineTests.BuildServices();
        var request = new ActionRequest(null, services.GetRequiredService<IQueryFactory>().CreatePath("savedQueries"));

        Assert.Equal(5, request.GetParameter("top", 5));
        Assert.Null(request.GetCollectionParameter<string>("ids"));
    }

    [Fact]
    public async Task UserInterfaceSingleton_IsReadAsTheRootTypeTheModelDeclares()
    {
        using var services = QueryPipelineTests.BuildServices(QueryPipelineTests.Model(new ConfigurationSchemaBuilder(), new UISchemaBuilder()));
        var request = new GetSingletonRequest(services.GetRequiredService<IQueryFactory>().CreateOptions("userInterface", (IEnumerable<QueryOption>)null));

        await new UIRootProvider(LogManager.GetLogger(typeof(ReadingTests))).GetAsync(request);

        Assert.IsType<userInterfaceRoot>(request.GetResponse().Item);
    }
}
