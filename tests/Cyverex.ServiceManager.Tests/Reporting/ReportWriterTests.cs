using System.Text;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Reporting;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Reporting;

/// <summary>
/// Reports written by the writers the reporting module registers.
/// </summary>
public class ReportWriterTests
{
    // a query with no pre-execution actions still gets its row, with its name, when the actions are expanded
    [Fact]
    public async Task EntityWithEmptyExpandedCollection_KeepsItsRowInCsv()
    {
        using var provider = ReportExportTests.BuildServices();
        var rows = new[]
        {
            new savedQuery { name = "Admins", preExecutionActions = new actionConfig[] { new runQueryActionConfig { name = "Refresh" } } },
            new savedQuery { name = "Stale users", preExecutionActions = Array.Empty<actionConfig>() },
        };
        var stream = new MemoryStream();
        var writer = await provider.GetRequiredService<IReportWriterFactory>().CreateCsvAsync(stream,
            new CsvReportConfig(new QueryParameters(new[] { "name", "preExecutionActions" }))
            {
                ObjectType = "cyverex.graph.savedQuery", TimeZone = ReportExportTests.Utc, ExpandedProperties = new[] { "preExecutionActions" },
            });
        await writer.AddRowsAsync(rows);
        await writer.CompleteAsync();

        var lines = Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF').Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("Admins,", lines[1]);
        Assert.Equal("Stale users", lines[2]);
    }
}
