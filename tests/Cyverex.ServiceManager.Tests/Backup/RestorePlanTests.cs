using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class RestorePlanTests
{
    private static GraphObject LastState(string id, string type, string name) => new(new Dictionary<string, object>
    {
        ["id"] = id,
        ["objectType"] = type,
        ["objectName"] = name,
        ["originalId"] = "o-" + id,
        ["originalObjectPath"] = "live/" + id,
    });

    // The change record a backup wrote when it compared two versions of the object.
    private static GraphObject Record(GraphObject lastState, int minute, params string[] modified) => new(new Dictionary<string, object>
    {
        ["id"] = "r-" + lastState.GetId(),
        ["lastStateId"] = lastState.GetId(),
        ["originalId"] = lastState.GetOriginalId(),
        ["nestedType"] = lastState.GetObjectType(),
        ["createdDateTime"] = new DateTimeOffset(2026, 1, 1, 0, minute, 0, TimeSpan.Zero),
        ["modifiedProperties"] = modified,
    });

    // The plan builder over the records of a soft-deleted cloud user, a hard-deleted cloud group, a
    // soft-deleted directory user and a user that is still alive.
    private static RestorePlanBuilder Builder()
    {
        var mary = LastState("1", "microsoft.graph.user", "Mary");
        var team = LastState("2", "microsoft.graph.group", "Team");
        var bob = LastState("3", "microsoft.ad.user", "Bob");
        var alive = LastState("4", "microsoft.graph.user", "Alive");
        var states = new[] { mary, team, bob, alive }.ToDictionary(s => s.GetId());
        var records = new[] { Record(mary, 4, "deletedDateTime"), Record(team, 3, "deletedDateTime"), Record(bob, 2, "isDeleted"), Record(alive, 1, "displayName") };

        var path = FakeOf<IRequestPath>.Create((_, _) => null);
        var queryFactory = FakeOf<IQueryFactory>.Create((m, _) => m.Name == nameof(IQueryFactory.CreatePath) ? path : null);
        var chunkReader = FakeOf<IChunkReader>.Create((m, _) =>
            m.ReturnType == typeof(Task<IEnumerable<GraphObject>>) ? Task.FromResult<IEnumerable<GraphObject>>(records) : null);
        var lastStateReader = FakeOf<ILastStateReader>.Create((m, a) =>
            m.Name == nameof(ILastStateReader.ReadAsync) ? Task.FromResult(states[(string)a[1]!]) : null);
        // only the alive user answers a read of its live path
        var requestService = FakeOf<IRequestService>.Create((m, a) =>
            m.Name == nameof(IRequestService.TryGetAsync) ? Task.FromResult<GraphObject>(Equals(a[0], "live/4") ? alive : null!) : null);
        var recycleBin = FakeOf<IRecycleBin>.Create((m, a) =>
            m.Name == nameof(IRecycleBin.IsSoftDeletedAsync) ? Task.FromResult(!Equals(a[0], "live/2")) : null);

        return new RestorePlanBuilder(queryFactory, requestService, FakeOf<IAnnotationLookup>.Create((_, _) => null), recycleBin,
            FakeOf<IRecordsReplay>.Create((_, _) => null), FakeOf<ILinkLookupService>.Create((_, _) => null),
            FakeOf<IHybridService>.Create((_, _) => null), chunkReader, lastStateReader, LogManager.GetLogger(typeof(RestorePlanTests)));
    }

    private static async Task<string[]> PlannedPathsAsync(bool createHardDeleted)
    {
        var job = await Builder().BuildAsync(new restorePlanOptions
        {
            records = new[] { "history/changeRecords/r-1", "history/changeRecords/r-2", "history/changeRecords/r-3", "history/changeRecords/r-4" },
            createHardDeletedObjects = createHardDeleted,
        });

        var rollback = Assert.IsType<rollbackJob>(job);
        Assert.False(rollback.configured);
        var undelete = Assert.IsType<undeleteActionConfig>(Assert.Single(rollback.actions));
        return undelete.items.Select(item => item.path).ToArray();
    }

    [Fact]
    public async Task Plan_UndeletesDeletedObjects_DirectoryFirst_HardDeletedOnlyWhenAsked()
    {
        Assert.Equal(new[] { "live/3", "live/1" }, await PlannedPathsAsync(false));
        Assert.Equal(new[] { "live/3", "live/1", "live/2" }, await PlannedPathsAsync(true));
    }
}
