using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class RestoreTests
{
    private static readonly ILog Logger = LogManager.GetLogger(typeof(RestoreTests));

    [Fact]
    public void ReplayingADeletionRecord_StampsTheTimeOfThatRecord()
    {
        // a deletion record needs none of the replay's services
        var replay = new RecordsReplay(null!, null!, null!, null!, null!, Logger);
        var userCreated = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var userDeleted = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var stored = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "u1",
            ["objectType"] = "microsoft.graph.user",
            ["createdDateTime"] = userCreated,
        });
        var deletion = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "r1",
            ["changeType"] = objectChangeType.deleted,
            ["createdDateTime"] = userDeleted,
        });

        replay.ApplyStructuredPropsChanges(stored, new List<GraphObject> { deletion }, Array.Empty<string>());

        Assert.Equal(userDeleted, stored.Get("deletedDateTime"));
    }

    [Fact]
    public async Task RestoringARecord_OfATypeWithoutHistoryInfo_RestoresItsProperties()
    {
        var restoredRecords = new List<GraphObject>();
        var entityRestorer = FakeOf<IEntityRestorer>.Create((method, args) =>
        {
            if (method.Name == nameof(IEntityRestorer.RestoreRecordPropsAsync))
            {
                restoredRecords.Add((GraphObject)args[1]!);
            }

            return null;
        });
        // the history service knows no partition for the type, so it gives no history info
        var restorer = new Restorer(FakeOf<IHistoryService>.Create((_, _) => null), entityRestorer,
            null!, null!, null!, null!, null!, null!, Logger);
        var live = new GraphObject(new Dictionary<string, object> { ["id"] = "g1", ["objectType"] = "microsoft.graph.group" });
        var stored = new GraphObject(new Dictionary<string, object> { ["id"] = "s1", ["objectType"] = "microsoft.graph.group" });
        var record = new GraphObject(new Dictionary<string, object> { ["id"] = "r1", ["changeType"] = objectChangeType.modified });

        await restorer.RestoreRecordAsync(new EntityPair(live, stored), record, null!);

        Assert.Same(record, Assert.Single(restoredRecords));
    }

    [Fact]
    public async Task RestoringARole_WithoutALiveAssignment_SendsTheRemovalDurationInIso8601()
    {
        var roleType = new EdmEntityType("microsoft.graph", "unifiedRoleDefinition");
        var schema = FakeOf<ISchema>.Create((method, _) => method.Name == nameof(ISchema.GetEntityType) ? roleType : null);
        var sent = new List<(string Path, GraphObject Body)>();
        var requestService = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.CreateAsync))
            {
                sent.Add(((string)args[0]!, (GraphObject)args[1]!));
            }

            return null;
        });
        var handler = new RoleManagementPropHandler(requestService, null!, null!, Logger, schema);

        // the live role has an eight-hour assignment that the backup does not hold
        var assignment = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "a1",
            ["principalId"] = "p1",
            ["roleDefinitionId"] = "d1",
            ["directoryScopeId"] = "/",
            ["scheduleInfo"] = new GraphObject(new Dictionary<string, object>
            {
                ["startDateTime"] = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
                ["expiration"] = new GraphObject(new Dictionary<string, object>
                {
                    ["type"] = "afterDuration",
                    ["duration"] = TimeSpan.FromHours(8),
                }),
            }),
        });
        var role = new GraphObject(new Dictionary<string, object>
        {
            ["id"] = "d1",
            ["objectType"] = "microsoft.graph.unifiedRoleDefinition",
            ["managedSystemId"] = "t1",
            ["va_activeAssignmentsList"] = new[] { assignment },
        });
        var update = new EntityUpdate(new GraphObject());
        update.PlatformPatch.Set("va_activeAssignmentsList", Array.Empty<GraphObject>());
        var messages = FakeOf<IActionMessages>.Create((_, _) => null);
        var actionContext = FakeOf<IJobActionContext>.Create((method, _) => method.Name == "get_Messages" ? messages : null);

        await handler.OnPreUpdateAsync(new UpdateTarget(schema, new EntityPair(role, role), null!), update,
            new RestoreContext(actionContext, null!, null));

        var removal = Assert.Single(sent).Body;
        Assert.Equal("AdminRemove", removal.Get("action"));
        Assert.Equal("PT8H", removal.GetNested("scheduleInfo", "expiration", "duration"));
    }
}
