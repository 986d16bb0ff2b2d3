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
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Reporting;

/// <summary>
/// A date with its own offset, written to a CSV report in a UTC zone, comes out as its UTC time.
/// </summary>
public class DateTimeMendTests
{
    private static readonly string Utc = TimeZoneInfo.GetSystemTimeZones().First(z => z.BaseUtcOffset == TimeSpan.Zero).Id;

    [Fact]
    public async Task DateWithOffset_ExportedToCsvAtUtc()
    {
        using var provider = QueryPipelineTests.BuildServices(new ServiceCollection()
                .AddInjectionServices()
                .AddReportingServices()
                .AddSingleton<ITimeZones, TimeZones>()
                .AddSingleton<IFileSystemService, FileSystemService>()
                .AddSingleton(FakeOf<IAnnotationHelper>.Create((_, _) => null))
                .AddSingleton(FakeOf<IAnnotationLookup>.Create((_, _) => null))
                .AddSingleton(FakeOf<IDisplayTypes>.Create((_, _) => null))
                .AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null)),
            n => n.AddSingleton(FakeOf<IRequestService>.Create((_, _) => null)));
        var row = new savedQuery { name = "Admins" };
        row.Set("deletedDateTime", new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.FromHours(2)));
        var stream = new MemoryStream();
        var writer = await provider.GetRequiredService<IReportWriterFactory>().CreateCsvAsync(stream,
            new CsvReportConfig(new QueryParameters(new[] { "name", "deletedDateTime" })) { ObjectType = "cyverex.graph.savedQuery", TimeZone = Utc });
        await writer.AddRowsAsync(new[] { row });
        await writer.CompleteAsync();

        var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Admins," + new DateTime(2026, 12, 13, 8, 0, 0).ToString(), lines[1]);
    }
}
