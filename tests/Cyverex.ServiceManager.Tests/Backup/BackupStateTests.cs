using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class BackupStateTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(BackupStateTests));

    [Fact]
    public void PlainLists_WithANullItemOnBothSides_CompareEqual()
    {
        using var services = QueryPipelineTests.BuildServices();
        var comparator = BackupCompareTests.Comparator(services);

        // a saved query whose plain string list holds an empty entry, unchanged since the last backup
        var stored = BackupCompareTests.Query("Admins", false, "displayName", null);
        var live = BackupCompareTests.Query("Admins", false, "displayName", null);

        Assert.False(comparator.Compare(stored, live, false).AnyChanges);
    }

    [Fact]
    public async Task DeltaOfACollectionTheSchemaLacks_IsMergedIntoTheLastState()
    {
        using var services = QueryPipelineTests.BuildServices();
        var handler = new DeltaPropsHandler(Logger, BackupCompareTests.Comparator(services), services.GetRequiredService<ISchema>());

        // an item added to a collection that the schema does not declare

        var previous = BackupCompareTests.Query("Admins", false, "displayName");
        previous.Set("va_tags", new[] { "blue" });
        var entity = BackupCompareTests.Query("Admins", false, "displayName");
        entity.Set(PropName.MakeCollectionAdded("va_tags"), new[] { "blue", "green" });
        var result = new LastStateWriteResult { Entity = entity, Previous = previous };

        await handler.PreCheckAsync(result, null!);

        Assert.Equal(new object[] { "blue", "green" }, entity.Get("va_tags"));
        Assert.Equal(new object[] { "green" }, Assert.Single(result.Changes).NewValues);
    }

    [Fact]
    public async Task BackLinkPair_IsCorrelated_WhenTheOtherSideLacksTheReverseOfAnEarlierLink()
    {
        // a group whose owners and members changed, and a user who became its member
        var group = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "r1", ["originalId"] = "g1", ["checkPointId"] = "c1", ["changeType"] = objectChangeType.none,
            ["nestedType"] = "microsoft.graph.group",
            ["modifiedProperties"] = new[] { "owners", "members" },
            [HistoryRecordProps.MakeAdded("owners")] = new[] { new GraphObject(new Dictionary<string, object> { ["originalId"] = "u2" }) },
            [HistoryRecordProps.MakeAdded("members")] = new[] { new GraphObject(new Dictionary<string, object> { ["originalId"] = "u1" }) },
        });
        var user = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "r2", ["originalId"] = "u1", ["checkPointId"] = "c1", ["changeType"] = objectChangeType.none,
            ["nestedType"] = "microsoft.graph.user",
            ["modifiedProperties"] = new[] { "memberOf" },
            [HistoryRecordProps.MakeAdded("memberOf")] = new[] { new GraphObject(new Dictionary<string, object> { ["originalId"] = "g1" }) },
        });
        var reverse = new Dictionary<string, string> { ["owners"] = "ownedObjects", ["members"] = "memberOf", ["memberOf"] = "members" };

        var pages = new Queue<IList<GraphObject>>(new[] { new List<GraphObject> { group, user } });
        var reader = FakeOf<IGraphReader>.Create((m, _) => m.Name switch
        {
            "get_Finished" => pages.Count == 0,
            nameof(IGraphReader.ReadNextAsync) => Task.FromResult(pages.Count > 0 ? pages.Dequeue() : new List<GraphObject>()),
            _ => null,
        });
        var readerFactory = FakeOf<IReaderFactory>.Create((m, _) => m.Name == nameof(IReaderFactory.CreateReader) ? reader : null);
        var linkLookup = FakeOf<ILinkLookupService>.Create((m, a) => m.Name switch
        {
            nameof(ILinkLookupService.IsValidLink) => true,
            nameof(ILinkLookupService.GetReverseLink) => reverse[(string)a[1]!],
            _ => null,
        });
        var written = new Dictionary<string, string>();
        var requestService = FakeOf<IRequestService>.Create((m, a) =>
        {
            if (m.Name == nameof(IRequestService.UpdateAsync) && a[1] is GraphObject patch)
            {
                written[(string)a[0]!] = patch.Get<string>("correlationId");
            }

            return null;
        });

        await new CorrelationService(requestService, linkLookup, readerFactory, Logger)
            .CorrelateRecordsAsync(new[] { new checkpoint { managedSystemId = "s1", lastSnapshotId = Guid.NewGuid() } });

        Assert.Equal(2, written.Count);
        Assert.NotNull(written.Values.First());
        Assert.Single(written.Values.Distinct());
    }

    [Fact]
    public async Task NewLinkToATargetAlreadyStored_LinksTheStoredStateWithoutSavingTheTargetAgain()
    {
        using var services = QueryPipelineTests.BuildServices(ActiveDirectoryChangeHandlerTests.ConfigurationAndAdModel(Logger));
        var schema = services.GetRequiredService<ISchema>();
        var jobContext = FakeOf<IJobContext>.Create((m, _) => m.Name is "get_JobInstanceId" or "get_JobId" ? Guid.NewGuid().ToString() : null);
        var context = FakeOf<IJobActionContext>.Create((m, _) => m.Name == "get_JobContext" ? jobContext : null);
        var checkpoints = FakeOf<ICheckpointService>.Create((m, _) => m.Name == nameof(ICheckpointService.GetPropsAsync) ? Task.FromResult(new CheckpointProps()) : null);
        var setState = await new SnapshotState(Logger, schema, context, checkpoints)
            .AddEntitySetAsync(new partition { name = "directory", entityType = "microsoft.ad.directoryObject" }, null, new checkpoint { managedSystemId = "s1" }, false);

        // a stored group gains a member whose own state is stored already
        setState.AllocateEntity("g1", Guid.NewGuid().ToString(), "microsoft.ad.directoryObject", false, "s1")
            .AddNewLink("members", new CachedLinkItem("u1", "s1", "microsoft.ad.directoryObject"));
        var stored = new GraphObject(new Dictionary<string, object> { ["id"] = Guid.NewGuid().ToString(), ["originalId"] = "u1" });
        var lookedUp = new List<CachedLinkItem>();
        var service = new LinkBackupService(null!,
            FakeOf<ILinkService>.Create((m, _) => m.Name == nameof(ILinkService.CreateLinksAsync) ? Task.FromResult<IEnumerable<string>>(Array.Empty<string>()) : null),
            null!, checkpoints, null!, null!, null!, null!, null!, null!,
            FakeOf<IChunkReader>.Create((_, _) => Task.FromResult<IEnumerable<GraphObject>>(new[] { stored })),
            FakeOf<IExternalLinks>.Create((_, a) =>
            {
                lookedUp.AddRange((IEnumerable<CachedLinkItem>)a[2]!);
                return null;
            }),
            FakeOf<IFactory<ILazyEntity>>.Create((_, _) => FakeOf<ILazyEntity>.Create((_, _) => null)),
            null!, null!, schema, Logger);

        await service.ReadLinksAsync(context, setState, new LinkPropInfo { Property = "members" }, null!);

        Assert.Empty(lookedUp);
    }
}
