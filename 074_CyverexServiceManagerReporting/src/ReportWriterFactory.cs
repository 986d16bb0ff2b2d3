/*
 * Builds report writers for CSV, HTML and JSON output. Each method asks the injected writer
 * factory for the writer registered under the name of a reportFileFormat value. It then runs that
 * writer's InitializeAsync with the given stream and config and returns it. Callers therefore
 * receive a writer that has already opened its output and can take rows straight away.
 */
using System.IO;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Reporting.Csv;
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Reporting;

/// <summary>
///     Represents a factory that creates report writers.
/// </summary>
internal sealed class ReportWriterFactory : IReportWriterFactory
{
    private readonly IFactory<IReportWriter> writers;

    /// <summary>
    ///     Creates new instance of <see cref="ReportWriterFactory" />.
    /// </summary>
    /// <param name="writers">The instance of <see cref="IFactory{IReportWriter}" />.</param>
    public ReportWriterFactory(IFactory<IReportWriter> writers)
    {
        this.writers = writers;
    }

    /// <inheritdoc />
    public async Task<IReportWriter> CreateCsvAsync(Stream stream, CsvReportConfig config)
    {
        // The key is the enum member's name, for example reportFileFormat.csv gives "csv", so
        // writers must be registered under these exact strings.
        var writer = this.writers.CreateInstance(reportFileFormat.csv.ToString());
        await writer.InitializeAsync(stream, config);
        return writer;
    }

    /// <inheritdoc />
    public async Task<IReportWriter> CreateHtmlAsync(Stream stream, HtmlReportConfig config)
    {
        var writer = this.writers.GetInstance(reportFileFormat.html.ToString());
        await writer.InitializeAsync(stream, config);
        return writer;
    }

    /// <inheritdoc />
    public async Task<IReportWriter> CreateJsonAsync(Stream stream, ReportConfig config)
    {
        var writer = this.writers.GetInstance(reportFileFormat.json.ToString());
        await writer.InitializeAsync(stream, config);
        return writer;
    }
}
