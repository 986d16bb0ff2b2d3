using Cyverex.ServiceManager.Backup;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Backup;

public class BackupCompareTests
{
    // The backup comparator over the common comparator, as the backup registration joins them, on the
    // schema the configuration and queries modules build; no property carries a history annotation.
    internal static IBackupGraphComparator Comparator(ServiceProvider services)
    {
        var logger = LogManager.GetLogger(typeof(BackupCompareTests));
        var lookup = FakeOf<IAnnotationLookup>.Create((_, _) => null);
        var factory = FakeOf<IFactory<IAnnotationLookup>>.Create((_, _) => lookup);
        var schema = services.GetRequiredService<ISchema>();
        var common = new GraphComparator(FakeOf<IGraphSerializer>.Create((_, _) => null), factory, schema, logger);
        return new BackupGraphComparator(logger, schema, common, lookup);
    }

    internal static GraphObject Query(string name, bool shared, params string[] properties) => new(new Dictionary<string, object>
    {
        ["objectType"] = "cyverex.graph.savedQuery",
        ["name"] = name,
        ["shared"] = shared,
        ["properties"] = properties,
    });

    [Fact]
    public void TwoVersions_ChangedSchemaProps_AreCollected_OthersIgnored()
    {
        using var services = QueryPipelineTests.BuildServices();
        var comparator = Comparator(services);

        var stored = Query("Admins", false, "displayName", "mail");
        stored.Set("snapshotDateTime", new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var live = Query("All admins", false, "displayName", "department");
        live.Set("snapshotDateTime", DateTimeOffset.UtcNow);
        live.Set("va_note", "not in the schema");

        var report = comparator.Compare(stored, live, false);

        Assert.Equal(new[] { "name", "properties" }, report.CollectedChanges.Select(c => c.Property).OrderBy(p => p));
        var name = report.CollectedChanges.Single(c => c.Property == "name");
        Assert.Equal("Admins", name.OldValues);
        Assert.Equal("All admins", name.NewValues);
        // a property the schema lacks is stored without history; snapshotDateTime is never compared
        Assert.Contains("va_note", report.Ignored);
        Assert.DoesNotContain(report.CollectedChanges, c => c.Property == "snapshotDateTime");

        Assert.False(comparator.Compare(stored, Query("Admins", false, "displayName", "mail"), false).AnyChanges);
    }

    [Fact]
    public void Incremental_ComparesOnlyWhatTheIncomingVersionCarries()
    {
        using var services = QueryPipelineTests.BuildServices();
        var comparator = Comparator(services);

        var stored = Query("Admins", true, "displayName");
        var incoming = new GraphObject(new Dictionary<string, object> { ["objectType"] = "cyverex.graph.savedQuery", ["name"] = "Admins" });

        Assert.False(comparator.Compare(stored, incoming, true).AnyChanges);
        Assert.Equal(new[] { "properties", "shared" }, comparator.Compare(stored, incoming, false).CollectedChanges.Select(c => c.Property).OrderBy(p => p));
    }
}
