using System.Text;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Reporting;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Reporting;

/// <summary>
/// Reports written by the writers the reporting module registers.
/// </summary>
public class ReportWriterTests
{
    private static readonly string Utc = TimeZoneInfo.GetSystemTimeZones().First(z => z.BaseUtcOffset == TimeSpan.Zero).Id;

    private static ServiceProvider BuildServices() => QueryPipelineTests.BuildServices(new ServiceCollection()
            .AddInjectionServices()
            .AddReportingServices()
            .AddSingleton<ITimeZones, TimeZones>()
            .AddSingleton<IFileSystemService, FileSystemService>()
            .AddSingleton(FakeOf<IAnnotationHelper>.Create((_, _) => null))
            .AddSingleton(FakeOf<IAnnotationLookup>.Create((_, _) => null))
            .AddSingleton(FakeOf<IDisplayTypes>.Create((_, _) => null))
            .AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null)),
        n => n.AddSingleton(FakeOf<IRequestService>.Create((_, _) => null)));

    // a query with no pre-execution actions still gets its row, with its name, when the actions are expanded
    [Fact]
    public async Task EntityWithEmptyExpandedCollection_KeepsItsRowInCsv()
    {
        using var provider = BuildServices();
        var rows = new[]
        {
            new savedQuery { name = "Admins", preExecutionActions = new actionConfig[] { new runQueryActionConfig { name = "Refresh" } } },
            new savedQuery { name = "Stale users", preExecutionActions = Array.Empty<actionConfig>() },
        };
        var stream = new MemoryStream();
        var writer = await provider.GetRequiredService<IReportWriterFactory>().CreateCsvAsync(stream,
            new CsvReportConfig(new QueryParameters(new[] { "name", "preExecutionActions" }))
            {
                ObjectType = "cyverex.graph.savedQuery", TimeZone = Utc, ExpandedProperties = new[] { "preExecutionActions" },
            });
        await writer.AddRowsAsync(rows);
        await writer.CompleteAsync();

        var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Admins,", lines[1]);
        Assert.Equal("Stale users", lines[2]);
    }
}
