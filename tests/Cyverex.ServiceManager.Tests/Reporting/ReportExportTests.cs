using System.Text;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Reporting;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Extensions;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Reporting;

/// <summary>
/// Rows handed to the report writers the reporting module registers come out as a CSV file and as
/// an HTML report (the schema carries no annotations here, so the column names are the beautified
/// property names).
/// </summary>
public class ReportExportTests
{
    private static readonly savedQuery[] Rows =
    {
        new() { name = "Admins", description = "members of \"Domain Admins\"" },
        new() { name = "Stale <users>" },
    };

    // a zone the machine lists, at UTC, so dates are written unshifted
    internal static readonly string Utc = TimeZoneInfo.GetSystemTimeZones().First(z => z.BaseUtcOffset == TimeSpan.Zero).Id;

    internal static ServiceProvider BuildServices() => QueryPipelineTests.BuildServices(new ServiceCollection()
            .AddInjectionServices()
            .AddReportingServices()
            .AddSingleton<ITimeZones, TimeZones>()
            .AddSingleton<IFileSystemService, FileSystemService>()
            .AddSingleton(FakeOf<IAnnotationHelper>.Create((_, _) => null))
            .AddSingleton(FakeOf<IAnnotationLookup>.Create((_, _) => null))
            .AddSingleton(FakeOf<IDisplayTypes>.Create((_, _) => null))
            .AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null)),
        n => n.AddSingleton(FakeOf<IRequestService>.Create((_, _) => null)));

    [Fact]
    public async Task Rows_ExportedToCsv()
    {
        using var provider = BuildServices();
        var stream = new MemoryStream();
        var writer = await provider.GetRequiredService<IReportWriterFactory>().CreateCsvAsync(stream,
            new CsvReportConfig(new QueryParameters(new[] { "name", "description" })) { ObjectType = "cyverex.graph.savedQuery", TimeZone = Utc });
        await writer.AddRowsAsync(Rows);
        await writer.CompleteAsync();

        var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "Name,Description", "Admins,\"members of \"\"Domain Admins\"\"\"", "Stale <users>," }, lines);
    }

    // a date with its own offset comes out as its time in the report's zone (UTC here), not shifted twice
    [Fact]
    public async Task DateWithOffset_ExportedToCsvAtUtc()
    {
        using var provider = BuildServices();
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

    [Fact]
    public async Task Rows_ExportedToHtml()
    {
        var template = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():n}.css");
        await File.WriteAllTextAsync(template, "<style>td { color: navy; }</style>");
        try
        {
            using var provider = BuildServices();
            var stream = new MemoryStream();
            var writer = await provider.GetRequiredService<IReportWriterFactory>().CreateHtmlAsync(stream,
                new HtmlReportConfig(new QueryParameters(new[] { "name", "description" }))
                {
                    ObjectType = "cyverex.graph.savedQuery", TimeZone = Utc, Name = "Saved <queries>", Template = template, CreationDateTime = new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc),
                });
            await writer.AddRowsAsync(Rows);
            await writer.CompleteAsync();

            var html = Encoding.UTF8.GetString(stream.ToArray());
            Assert.StartsWith("<html><head><style>td { color: navy; }</style></head><body>", html.TrimStart('\uFEFF'));
            Assert.EndsWith("</body></html>", html.TrimEnd());
            // the report name is HTML-encoded, the values go through the HTML sanitizer (which drops the unknown tag);
            // the columns are the counter, Name and Description
            Assert.Contains("Saved &lt;queries&gt;", html);
            Assert.Contains("<td class=\"main\">Stale </td>", html);
            Assert.Contains("members of \"Domain Admins\"", html);
            Assert.Contains(">Name<", html);
            Assert.Contains(">Description<", html);
        }
        finally
        {
            File.Delete(template);
        }
    }
}
